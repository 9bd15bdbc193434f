/*
 * A run that owns its peak list and two layers, one for positive and one for negative ion mode,
 * both built in the constructor. GetLayer picks a layer by polarity. Dispose and DeepDispose first
 * clean up the base run, then the two layers.
 */
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Reporter;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Data.Plist;
using MsLib.Search;
using MsLib.Util;
using MsLib.Data.Peptide;

namespace MaxQuantPLibS.Data
{
	public class Run : GenericRun
	{
		public PeakList PeakList { get; set; }

		public Run(string path) : base(path)
		{
			posLayer = new RunLayer(this, true);
			negLayer = new RunLayer(this, false);
			PeakList = new PeakList(RawFileFolder, RawFileName);
		}

		public RunLayer GetPosLayer()
		{
			return posLayer;
		}

		public RunLayer GetLayer(bool positiveMode)
		{
			return positiveMode ? posLayer : negLayer;
		}

		public override void Dispose()
		{
			base.Dispose();
			posLayer?.Dispose();
			negLayer?.Dispose();
			// The fields are nulled so a second Dispose or DeepDispose call skips the layers
			// through the ?. checks.
			posLayer = null;
			negLayer = null;
		}

		public override void DeepDispose()
		{
			base.DeepDispose();
			posLayer?.DeepDispose();
			negLayer?.DeepDispose();
			posLayer = null;
			negLayer = null;
		}

		public override GenericRunLayer GetPosLayerGeneric()
		{
			return posLayer;
		}

		private RunLayer posLayer;
		private RunLayer negLayer;
	}
}
