/*
 * Copies a protein's length, contaminant and decoy flags and description, and builds its
 * peptide-to-index map with ProteinAssembly.GetPeptideToIndex under the given parameters.
 */
using System.Collections.Generic;
using MaxQuantPLibS.Basic;
using MsLib.Data.Protein;

namespace MaxQuantPLibS.ProteinTasks
{
    public class ProtInfo
    {
        public int Length { get; private set; }
        public string Description { get; }
        public bool Contaminant { get; private set; }
        public bool Decoy { get; private set; }

        public Dictionary<string, string[]> AllPeptides { get; private set; }

        public ProtInfo(Protein protein, MaxQuantParams mqpar)
        {
            Length = protein.Length;
            AllPeptides = ProteinAssembly.GetPeptideToIndex(protein, mqpar);
            Contaminant = protein.Contaminant;
            Decoy = protein.Decoy;
            Description = protein.Description;
            // Descriptions longer than 256 characters keep only their first 256 characters.
            if (Description.Length > 256) Description = Description.Substring(0, 256);
        }
    }
}
