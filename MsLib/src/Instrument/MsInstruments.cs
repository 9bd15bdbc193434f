using System.Linq;

namespace MsLib.Instrument
{
	/// <summary>
	/// The known instrument types. Each instrument's index is its position in the full list.
	/// </summary>
	public static class MsInstruments
	{
		public static readonly MsInstrument thermoOrbi = new ThermoFtmsInstrument(0);
		public static readonly MsInstrument brukerTof = new BrukerQtof(1);
		public static readonly MsInstrument sciexTof = new SciexQtof(2);
		public static readonly MsInstrument agilentTof = new AgilentQtof(3);
		public static readonly MsInstrument brukerTims = new BrukerTims(4);
		public static readonly MsInstrument watersTof = new WatersQtof(5);
		public static readonly MsInstrument thermoLtq = new ThermoLtq(6);

		private static readonly MsInstrument[] all =
			{thermoOrbi, brukerTof, sciexTof, agilentTof, brukerTims, watersTof, thermoLtq};

		/// <summary>
		/// The instruments offered for selection; includeAll adds those that are not offered in
		/// the public build (the ion-trap LTQ). The list is a prefix of the full list, so an index
		/// is the same in both.
		/// </summary>
		public static MsInstrument[] GetAllInstruments(bool includeAll)
		{
			return includeAll ? (MsInstrument[])all.Clone() : all.Take(all.Length - 1).ToArray();
		}

		public static string[] GetAllInstrumentsString(bool includeAll)
		{
			return GetAllInstruments(includeAll).Select(i => i.Name).ToArray();
		}
	}
}
