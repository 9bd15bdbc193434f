using System;

namespace MsLib.Util
{
	/// <summary>
	/// A mass tolerance in ppm or Da.
	/// </summary>
	public class Tolerance
	{
		public double Value { get; }
		public Unit Unit { get; }

		public Tolerance(double value, Unit unit)
		{
			Value = value;
			Unit = unit;
		}

		/// <summary>
		/// Whether the measured mass lies within the tolerance of the reference mass (ppm
		/// relative to the reference).
		/// </summary>
		public bool Matches(double measured, double reference)
		{
			double tol = Unit == Unit.Ppm ? Math.Abs(reference) * Value * 1e-6 : Value;
			return Math.Abs(measured - reference) <= tol;
		}
	}
}
