/*
 * Converts between numbers and text in the invariant culture and writes NaN and the infinities as
 * fixed words. The parsers trim blanks first. The Try methods report failure instead of throwing.
 */
using System;
using System.Globalization;

namespace BaseLibS.Util {
	/// <summary>
	/// Number text in the invariant culture ('.' as decimal point), whatever the culture of the machine.
	/// </summary>
	public static class Parser {
		private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

		public static double Double(string s) {
			s = s.Trim();
			// The special words are matched exactly after trimming; " NA " and "" give NaN, but
			// "Inf" falls through to double.Parse.
			switch (s) {
				case "NaN":
				case "nan":
				case "NA":
				case "":
					return double.NaN;
				case "Infinity":
				case "inf":
				case "+Infinity":
					return double.PositiveInfinity;
				case "-Infinity":
				case "-inf":
					return double.NegativeInfinity;
			}
			// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
			// separator, so "1,5" throws a FormatException.
			return double.Parse(s, NumberStyles.Float, culture);
		}

		public static float Float(string s) {
			// Narrowing to float turns values beyond the float range into infinity.
			return (float) Double(s);
		}

		public static decimal Decimal(string s) {
			return decimal.Parse(s.Trim(), NumberStyles.Float, culture);
		}

		public static int Int(string s) {
			return int.Parse(s.Trim(), NumberStyles.Integer, culture);
		}

		public static bool TryDouble(string s, out double x) {
			if (s == null) {
				x = double.NaN;
				return false;
			}
			s = s.Trim();
			// Only "NaN" is special here, so "NA" and "" return false, unlike Double.
			if (s == "NaN") {
				x = double.NaN;
				return true;
			}
			return double.TryParse(s, NumberStyles.Float, culture, out x);
		}

		public static bool TryInt(string s, out int x) {
			if (s == null) {
				x = 0;
				return false;
			}
			return int.TryParse(s.Trim(), NumberStyles.Integer, culture, out x);
		}

		public static bool TryUint(string s, out uint x) {
			if (s == null) {
				x = 0;
				return false;
			}
			return uint.TryParse(s.Trim(), NumberStyles.Integer, culture, out x);
		}

		/// <summary>
		/// The shortest text that parses back to the same value ("NaN", "Infinity" and "-Infinity" for the special values).
		/// </summary>
		public static string ToString(double x) {
			if (double.IsNaN(x)) {
				return "NaN";
			}
			if (double.IsPositiveInfinity(x)) {
				return "Infinity";
			}
			if (double.IsNegativeInfinity(x)) {
				return "-Infinity";
			}
			// The "R" format gives text that parses back to the same value; for example, 0.1 gives
			// "0.1".
			return x.ToString("R", culture);
		}

		public static string ToString(float x) {
			if (float.IsNaN(x)) {
				return "NaN";
			}
			if (float.IsPositiveInfinity(x)) {
				return "Infinity";
			}
			if (float.IsNegativeInfinity(x)) {
				return "-Infinity";
			}
			return x.ToString("R", culture);
		}

		public static string ToString(decimal x) {
			return x.ToString(culture);
		}

		public static string ToString(int x) {
			return x.ToString(culture);
		}

		public static string ToString(long x) {
			return x.ToString(culture);
		}

		public static string ToString(bool x) {
			// bool.ToString gives "True" or "False".
			return x.ToString();
		}

		public static string ToString(string x) {
			return x;
		}

		public static string ToString(DateTime x) {
			return x.ToString(culture);
		}

		public static string ToString(object x) {
			// The double and float cases come before IFormattable so that they get the special
			// words; other IFormattable values such as int use the invariant culture.
			switch (x) {
				case null:
					return "";
				case double d:
					return ToString(d);
				case float f:
					return ToString(f);
				case IFormattable fo:
					return fo.ToString(null, culture);
				default:
					return x.ToString();
			}
		}
	}
}
