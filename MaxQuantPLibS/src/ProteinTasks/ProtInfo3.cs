/*
 * Holds a protein's length, taxonomy id, contaminant and decoy flags and description, copied from
 * a Protein when the object is built.
 */
using MsLib.Data.Protein;

namespace MaxQuantPLibS.ProteinTasks
{
    public class ProtInfo3
    {
        public int Length { get; private set; }
        public string Description { get; }
        public string TaxonomyId { get; private set; }
        public bool Contaminant { get; private set; }
        public bool Decoy { get; private set; }

        public ProtInfo3(Protein protein)
        {
            Length = protein.Length;
            Contaminant = protein.Contaminant;
            TaxonomyId = protein.TaxonomyId;
            Decoy = protein.Decoy;
            Description = protein.Description;
            // Longer descriptions keep only their first 256 characters.
            if (Description.Length > 256) Description = Description.Substring(0, 256);
        }
    }
}
