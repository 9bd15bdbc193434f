/*
 * Holds nine parallel int arrays giving, for each position, a count, a minimum and a maximum for
 * the S, O and H atom counts of a molecule, and checks a molecule against one position. A value of
 * -1 marks an unset entry. The length constructor fills every entry with -1, and FitsAt treats -1
 * as no limit. The reader constructor and Write use the same fixed order of the nine arrays, so a
 * change to one must be made to the other.
 */
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace MaxQuantPLibS.Features
{
    public class CompositionInfo
    {
        public int[] countS;
        public int[] minS;
        public int[] maxS;
        public int[] countO;
        public int[] minO;
        public int[] maxO;
        public int[] countH;
        public int[] minH;
        public int[] maxH;

        /// <summary>
        /// Expects the reader to be positioned at data produced by Write, and reads the arrays back
        /// in that same order.
        /// </summary>
        public CompositionInfo(BinaryReader reader)
        {
            countS = FileUtils.ReadInt32Array(reader);
            minS = FileUtils.ReadInt32Array(reader);
            maxS = FileUtils.ReadInt32Array(reader);
            countO = FileUtils.ReadInt32Array(reader);
            minO = FileUtils.ReadInt32Array(reader);
            maxO = FileUtils.ReadInt32Array(reader);
            countH = FileUtils.ReadInt32Array(reader);
            minH = FileUtils.ReadInt32Array(reader);
            maxH = FileUtils.ReadInt32Array(reader);
        }

        public CompositionInfo(int len)
        {
            countS = new int[len];
            minS = new int[len];
            maxS = new int[len];
            countO = new int[len];
            minO = new int[len];
            maxO = new int[len];
            countH = new int[len];
            minH = new int[len];
            maxH = new int[len];
            // Every entry starts at -1, so a fresh instance accepts any molecule at every index
            // until limits are set.
            for (var i = 0; i < len; i++)
            {
                countS[i] = -1;
                minS[i] = -1;
                maxS[i] = -1;
                countO[i] = -1;
                minO[i] = -1;
                maxO[i] = -1;
                countH[i] = -1;
                minH[i] = -1;
                maxH[i] = -1;
            }
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(countS, writer);
            FileUtils.Write(minS, writer);
            FileUtils.Write(maxS, writer);
            FileUtils.Write(countO, writer);
            FileUtils.Write(minO, writer);
            FileUtils.Write(maxO, writer);
            FileUtils.Write(countH, writer);
            FileUtils.Write(minH, writer);
            FileUtils.Write(maxH, writer);
        }

        /// <summary>
        /// Drops all arrays. After this call, FitsAt and Write dereference null and throw.
        /// </summary>
        public void Dispose()
        {
            countS = null;
            minS = null;
            maxS = null;
            countO = null;
            minO = null;
            maxO = null;
            countH = null;
            minH = null;
            maxH = null;
        }

        /// <summary>
        /// Returns false as soon as an element whose minimum at ind is set lies outside its
        /// inclusive range. For example, minO 2, maxO 4 and an O count of 5 fail, while minO -1
        /// skips the O check whatever maxO holds. Only the min and max arrays are consulted, and
        /// ind must lie within them.
        /// </summary>
        public bool FitsAt(Molecule comp, int ind)
        {
            if (minO[ind] >= 0)
            {
                int oCount = comp.GetOCount();
                if (oCount < minO[ind] || oCount > maxO[ind])
                {
                    return false;
                }
            }
            if (minH[ind] >= 0)
            {
                int hCount = comp.GetHCount();
                if (hCount < minH[ind] || hCount > maxH[ind])
                {
                    return false;
                }
            }
            if (minS[ind] >= 0)
            {
                int sCount = comp.GetSCount();
                if (sCount < minS[ind] || sCount > maxS[ind])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
