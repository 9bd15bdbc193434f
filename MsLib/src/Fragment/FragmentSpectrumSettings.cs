using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;
using MsLib.Util;

namespace MsLib.Fragment
{
	/// <summary>
	/// The settings for matching the MS/MS spectra of one mass analyzer. vals lists the settings
	/// as they are stored in the parameter file (element name, property name, default); the
	/// parameter reader and writer set and read the properties by name.
	/// </summary>
	[Serializable]
	public class FragmentSpectrumSettings
	{
		public readonly List<InputParameter> vals = new List<InputParameter>
		{
			new InputParameter<string>("Name", "Name", "FTMS"),
			new InputParameter<double>("MatchTolerance", "MatchTolerance", 20),
			new InputParameter<bool>("MatchToleranceInPpm", "MatchToleranceInPpm", true),
			new InputParameter<double>("DeisotopeTolerance", "DeisotopeTolerance", 7),
			new InputParameter<bool>("DeisotopeToleranceInPpm", "DeisotopeToleranceInPpm", true),
			new InputParameter<double>("DeNovoTolerance", "DeNovoTolerance", 10),
			new InputParameter<bool>("DeNovoToleranceInPpm", "DeNovoToleranceInPpm", true),
			new InputParameter<bool>("Deisotope", "Deisotope", true),
			new InputParameter<int>("Topx", "Topx", 12),
			new InputParameter<double>("TopxInterval", "TopxInterval", 100),
			new InputParameter<bool>("HigherCharges", "HigherCharges", true),
			new InputParameter<bool>("IncludeWater", "IncludeWater", true),
			new InputParameter<bool>("IncludeAmmonia", "IncludeAmmonia", true),
			new InputParameter<bool>("DependentLosses", "DependentLosses", true),
			new InputParameter<bool>("Recalibration", "Recalibration", false)
		};

		[System.Xml.Serialization.XmlIgnore] public readonly Dictionary<string, InputParameter> map;

		public FragmentSpectrumSettings()
		{
			map = vals.ToDictionary(v => v.Name, v => v);
			foreach (InputParameter p in vals)
			{
				GetType().GetProperty(p.VariableName)?.SetValue(this, p.DefaultValue);
			}
		}

		public FragmentSpectrumSettings(string name, int topx, double topxInterval, double matchTolerance,
			bool matchToleranceInPpm, double deNovoTolerance, bool deNovoToleranceInPpm, double deisotopeTolerance,
			bool deisotopeToleranceInPpm, bool deisotope, bool higherCharges, bool includeWater, bool includeAmmonia,
			bool dependentLosses, bool recalibration) : this()
		{
			Name = name;
			Topx = topx;
			TopxInterval = topxInterval;
			MatchTolerance = matchTolerance;
			MatchToleranceInPpm = matchToleranceInPpm;
			DeNovoTolerance = deNovoTolerance;
			DeNovoToleranceInPpm = deNovoToleranceInPpm;
			DeisotopeTolerance = deisotopeTolerance;
			DeisotopeToleranceInPpm = deisotopeToleranceInPpm;
			Deisotope = deisotope;
			HigherCharges = higherCharges;
			IncludeWater = includeWater;
			IncludeAmmonia = includeAmmonia;
			DependentLosses = dependentLosses;
			Recalibration = recalibration;
		}

		/// <summary>
		/// Name of the mass analyzer the settings are for.
		/// </summary>
		public string Name { get; set; }
		public double MatchTolerance { get; set; }
		public bool MatchToleranceInPpm { get; set; }
		public double DeisotopeTolerance { get; set; }
		public bool DeisotopeToleranceInPpm { get; set; }
		public double DeNovoTolerance { get; set; }
		public bool DeNovoToleranceInPpm { get; set; }
		public bool Deisotope { get; set; }
		/// <summary>
		/// Number of most intense peaks kept per <see cref="TopxInterval"/> Da.
		/// </summary>
		public int Topx { get; set; }
		public double TopxInterval { get; set; }
		public bool HigherCharges { get; set; }
		public bool IncludeWater { get; set; }
		public bool IncludeAmmonia { get; set; }
		public bool DependentLosses { get; set; }
		public bool Recalibration { get; set; }

		/// <summary>
		/// Whether two fragment masses agree within the match tolerance.
		/// </summary>
		public bool MassMatch(double m1, double m2) => MolUtil.MassMatch(m1, m2, MatchTolerance, MatchToleranceInPpm);

		/// <summary>
		/// Whether two masses agree within the de novo tolerance; where an interfering peak is near
		/// (potentialInterference) the tolerance is halved.
		/// </summary>
		public bool DeNovoMassMatch(double m1, double m2, bool potentialInterference) =>
			MolUtil.MassMatch(m1, m2, potentialInterference ? DeNovoTolerance / 2 : DeNovoTolerance, DeNovoToleranceInPpm);

		public FragmentSpectrumSettings Clone() => (FragmentSpectrumSettings)MemberwiseClone();

		public override string ToString() => Name;
	}
}
