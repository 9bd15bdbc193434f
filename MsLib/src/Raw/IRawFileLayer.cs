using MsLib.Search;

namespace MsLib.Raw
{
	/// <summary>
	/// A sequence of spectra of one kind (e.g. the MS1 scans of a raw file, or the ion-mobility
	/// steps of one frame), indexed from 0 to Count - 1.
	/// </summary>
	public interface IRawFileLayer
	{
		bool Buffered { get; set; }
		int Count { get; }
		int MassRangeCount { get; }
		double[] GetMassRange(int i);
		Spectrum GetSpectrum(int j, bool readCentroids);
		bool HasProfile(int j);
		byte GetMassRangeIndex(int i);
		float[] GetTimeSpan(int i);
		float GetTime(int ind);
		int GetIndexFromRt(float time);
	}
}
