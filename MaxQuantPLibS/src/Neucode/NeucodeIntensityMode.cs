/*
 * Lists four intensity modes, each pinned to an integer from zero to three.
 */
namespace MaxQuantPLibS.Neucode {
    public enum NeucodeIntensityMode {
        MaxElutionMaxIso = 0,
        MaxElution = 1,
        TotalSum = 2,
        MaximumLikelihood = 3
    }
}
