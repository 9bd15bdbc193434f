using MsLib.Search;

namespace MaxQuantPLibS.Data
{
    /// <summary>
    /// The MS3 spectra of a raw file, stored like the MS/MS spectra: a binary file of spectra and
    /// an index of scan numbers and file positions.
    /// </summary>
    public class Ms3Data : MsmsData
    {
        public Ms3Data(string binPath, string indPath) : base(binPath, indPath)
        {
        }

        public Ms3Data(string binPath, string indPath, long[] addresses, int[] scanNumbers) : base(binPath, indPath,
            addresses, scanNumbers)
        {
        }
    }
}
