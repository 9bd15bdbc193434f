using System.Collections.Generic;

namespace MaxQuantPLibS.Dia
{
    /// <summary>
    /// A fragment peak of a DIA window: its m/z, its elution profile starting at scan index
    /// startInd, and the charges of the isotope clusters it was found in (empty if none).
    /// </summary>
    public class DiaFragmentPeak
    {
        public double mz;
        public float[] profile = new float[0];
        public int startInd;
        public HashSet<short> charges = new HashSet<short>();
    }
}
