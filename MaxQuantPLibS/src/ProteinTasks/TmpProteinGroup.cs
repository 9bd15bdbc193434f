using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace MaxQuantPLibS.ProteinTasks {
    /// <summary>
    /// A protein group during assembly, before it is filtered and numbered: the proteins that
    /// share one set of identified peptide sequences, with the mutation state and variation
    /// names of each peptide and the peptides for which this group was chosen as razor group.
    /// </summary>
    public class TmpProteinGroup {
        private readonly HashSet<string> razorPeptides = new HashSet<string>();

        public TmpProteinGroup(string[] proteinIds, string[] peptideSequences, byte[] mutated) {
            ProteinIds = proteinIds;
            PeptideSequences = peptideSequences;
            Mutated = mutated;
            MutationNames = new string[peptideSequences.Length];
            for (int i = 0; i < MutationNames.Length; i++) {
                MutationNames[i] = "";
            }
        }

        public TmpProteinGroup(BinaryReader reader) {
            ProteinIds = FileUtils.ReadStringArray(reader);
            PeptideSequences = FileUtils.ReadStringArray(reader);
            Mutated = reader.ReadBytes(reader.ReadInt32());
            MutationNames = FileUtils.ReadStringArray(reader);
            foreach (string s in FileUtils.ReadStringArray(reader)) {
                razorPeptides.Add(s);
            }
        }

        public string[] ProteinIds { get; }
        public string[] PeptideSequences { get; }
        public byte[] Mutated { get; }
        public string[] MutationNames { get; }

        public int CountRazors => razorPeptides.Count;

        public void SetRazorPeptide(string sequence) {
            razorPeptides.Add(sequence);
        }

        /// <summary>
        /// The summed scores of the group's peptides; sequences without a score count 0.
        /// </summary>
        public double GetScore(IDictionary<string, double> pepSeq2Score) {
            double sum = 0;
            foreach (string seq in PeptideSequences) {
                if (pepSeq2Score.TryGetValue(seq, out double score)) {
                    sum += score;
                }
            }
            return sum;
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(ProteinIds, writer);
            FileUtils.Write(PeptideSequences, writer);
            writer.Write(Mutated.Length);
            writer.Write(Mutated);
            FileUtils.Write(MutationNames, writer);
            FileUtils.Write(new List<string>(razorPeptides).ToArray(), writer);
        }
    }
}
