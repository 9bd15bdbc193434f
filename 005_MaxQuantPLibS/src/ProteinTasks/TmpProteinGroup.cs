using System.Collections.Generic;
using System.IO;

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
            ProteinIds = ReadStrings(reader);
            PeptideSequences = ReadStrings(reader);
            Mutated = reader.ReadBytes(reader.ReadInt32());
            MutationNames = ReadStrings(reader);
            foreach (string s in ReadStrings(reader)) {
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
            WriteStrings(ProteinIds, writer);
            WriteStrings(PeptideSequences, writer);
            writer.Write(Mutated.Length);
            writer.Write(Mutated);
            WriteStrings(MutationNames, writer);
            WriteStrings(new List<string>(razorPeptides).ToArray(), writer);
        }

        private static void WriteStrings(string[] s, BinaryWriter writer) {
            writer.Write(s.Length);
            foreach (string x in s) {
                writer.Write(x ?? "");
            }
        }

        private static string[] ReadStrings(BinaryReader reader) {
            string[] result = new string[reader.ReadInt32()];
            for (int i = 0; i < result.Length; i++) {
                result[i] = reader.ReadString();
            }
            return result;
        }
    }
}
