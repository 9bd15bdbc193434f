/*
 * Holds an ordered collection of MassList objects and can make new sets that are reordered by mass
 * or filtered by entry count, or remove items by position in place. The derived sets hold the same
 * MassList objects, not copies.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace MaxQuantPLibS.Matching {
    public class MassListSet {
        private List<MassList> massLists = new List<MassList>();

        private MassListSet(List<MassList> massLists) {
            this.massLists = massLists;
        }

        public MassListSet() { }

        public int Count { get { return massLists.Count; } }

        public void Add(MassList list) {
            massLists.Add(list);
        }

        public MassList this[int i] { get { return massLists[i]; } }

        private MassListSet SubList(int[] indices) {
            return new MassListSet(ArrayUtils.SubList(massLists, indices));
        }

        /// <summary>
        /// Caution: this will clear the current mass lists!
        /// </summary>
        public MassListSet Sort(out double[] masses) {
            masses = new double[massLists.Count];
            for (int i = 0; i < masses.Length; i++) {
                masses[i] = massLists[i].AvMass;
            }
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            var temp = ArrayUtils.SubList(massLists, order);
            // This set is left empty, and only the returned set holds the lists.
            massLists.Clear();
            return new MassListSet(temp);
        }

        public void AddRange(MassListSet lists) {
            for (int i = 0; i < lists.Count; i++) {
                massLists.Add(lists[i]);
            }
        }

        /// <summary>
        /// Keep those with count >= 2.
        /// </summary>
        public MassListSet RemoveSingletons() {
            List<int> temp = new List<int>();
            for (int i = 0; i < massLists.Count; i++) {
                if (massLists[i].CountIncludeFdr > 1) {
                    temp.Add(i);
                }
            }
            return SubList(temp.ToArray());
        }

        public void Dispose() {
            massLists.Clear();
            massLists = null;
        }

        /// <summary>
        /// Sorts the caller's array in place so it can be binary-searched; indices that repeat or
        /// fall out of range are ignored.
        /// </summary>
        public void Remove(int[] ints) {
            Array.Sort(ints);
            List<MassList> temp = new List<MassList>();
            for (int i = 0; i < massLists.Count; i++) {
                if (Array.BinarySearch(ints, i) < 0) {
                    temp.Add(massLists[i]);
                }
            }
            massLists.Clear();
            massLists = temp;
        }
    }
}
