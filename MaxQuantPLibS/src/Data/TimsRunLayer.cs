/*
 * Polarity-specific view of a TIMS run. Calibration, multiplet mass errors, MS/MS ids and amino
 * acid counts are passed on to the run's PeakListLayerTims of the same polarity. The raw file
 * layer, name and folder come from the run.
 */
using MaxQuantLibS.Base;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Reporter;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Matching;
using MsLib.Search;
using MsLib.Util;
using MsLib.Raw;

namespace MaxQuantPLibS.Data
{
	public class TimsRunLayer : GenericRunLayer
	{
		public TimsRunLayer(TimsRun run, bool positive)
		{
			Run = run;
			Init(positive);
		}

		public TimsRun Run { get; }

		/// <summary>
		/// Looked up again on every access, so it always follows the current Positive value.
		/// </summary>
		public PeakListLayerTims PeakListLayer => Run.PeakList.GetLayer(Positive);
		public override void ReadCalibration()
		{
			PeakListLayer.ReadCalibration();
		}

		protected override double GetMultipletMassError(int id, double mass)
		{
			return PeakListLayer.GetMultipletMassError(id, mass);
		}
		protected override int[] GetMsmsIdsForMultiplet(int mid) {
			return PeakListLayer.GetMsmsIdsForMultiplet(mid);
		}
		protected override int[] GetMultipletAacounts(int index)
		{
			return PeakListLayer.GetMultiplet(index).AaCounts;
		}
		public override GenericPeakListLayer GenericPeakListLayer => PeakListLayer;
		/// <summary>
		/// After the base cleanup, this also disposes the peak list layer of this polarity.
		/// </summary>
		internal override void DeepDispose()
		{
			base.DeepDispose();
			PeakListLayer?.Dispose();
		}

		public override RawFileLayer RawFileLayer => Run.RawFile.GetLayer(Positive);
		public override string RawFileName => Run.RawFileName;
		public override string RawFileFolder => Run.RawFileFolder;
	}
}
