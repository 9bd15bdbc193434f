/*
 * Two static tables keyed by the same four two-letter type codes map each code to lists of
 * two-letter tags: one lists required tags, the other optional ones.
 */
using System.Collections.Generic;

namespace Utils.Parser.Ngs
{
	internal static class DictionarySet
	{
		/// <summary>
		/// Required tags per type code, e.g. "SQ" needs both "SN" and "LN".
		/// </summary>
		public static readonly Dictionary<string, IList<string>> RequiredTagsForFieldTypes = new Dictionary<string, IList<string>>
		{
			{
				"HD", new List<string>
				{
					"VN"
				}
			},
			{
				"SQ", new List<string>
				{
					"SN",
					"LN"
				}
			},
			{
				"RG", new List<string>
				{
					"ID"
				}
			},
			{
				"PG", new List<string>
				{
					"ID"
				}
			}
		};

		/// <summary>
		/// Optional tags per type code; a tag such as "DS" can appear under several codes.
		/// </summary>
		public static readonly Dictionary<string, IList<string>> NonRequiredTagsForFieldTypes = new Dictionary<string, IList<string>>
		{
			{
				"HD", new List<string>
				{
					"SO"
				}
			},
			{
				"SQ", new List<string>
				{
					"AS",
					"M5",
					"SP",
					"UR"
				}
			},
			{
				"RG", new List<string>
				{
					"CN",
					"DS",
					"DT",
					"FO",
					"KS",
					"LB",
					"PG",
					"PI",
					"PL",
					"PU",
					"SM"
				}
			},
			{
				"PG", new List<string>
				{
					"PN",
					"CL",
					"PP",
					"DS",
					"VN"
				}
			}
		};
	}
}
