namespace MsLib.Util
{
	/// <summary>
	/// The peaks of one mzML spectrum.
	/// </summary>
	public class MzMlSpectrum
	{
		public double[] Masses { get; }
		public float[] Intensities { get; }

		public MzMlSpectrum(double[] masses, float[] intensities)
		{
			Masses = masses;
			Intensities = intensities;
		}
	}
}
