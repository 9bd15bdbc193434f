/*
 * Stores peptide sequences and modification states in two parallel arrays of fixed length, filled
 * slot by slot through Add; Count is the array length, not the number of filled slots.
 */
using BaseLibS.Mol;

namespace MaxQuantPLibS.Aif
{
    /// <summary>
    /// Holds information about sequence and modification of a lable-free quantification event
    /// </summary>
    internal class AifSequenceInfo
    {
        public AifSequenceInfo(int count)
        {
            Sequences = new string[count];
            Mods = new PeptideModificationState[count];
        }

        public int Count => Sequences.Length;

        public string[] Sequences { get; set; }

        public PeptideModificationState[] Mods { get; set; }

        public void Add(int index, string sequence, PeptideModificationState mod)
        {
            Sequences[index] = sequence;
            Mods[index] = mod;
        }
    }
}
