using System;
using MsLib.Fragment;

namespace MsLib.Search
{
    /// <summary>
    /// Mz and mass pair.
    /// </summary>
    public class SortKeyMass : IComparable<SortKeyMass>
    {
        /// <summary>
        /// Mz.
        /// </summary>
        public double Mz { get; set; }

        /// <summary>
        /// Mass.
        /// </summary>
        public double Mass { get; set; }

        /// <summary>
        /// Charge.
        /// </summary>
        public int Charge { get; set; }

        /// <summary>
        /// Ind
        /// </summary>
        public int Ind { get; set; }
        /// <summary>
        /// Fragmentation type.
        /// </summary>
        public FragmentationTypeEnum FragType { get; set; }

        /// <summary>
        /// Compare to.
        /// </summary>
        /// <param name="other">Other SortKey.</param>
        /// <returns></returns>
        public int CompareTo(SortKeyMass other)
        {
            // Only Mass is compared, so keys with equal mass but different Mz, Charge, Ind or
            // FragType count as equal. A null other throws.
            return Mass.CompareTo(other.Mass);
        }
    }
}
