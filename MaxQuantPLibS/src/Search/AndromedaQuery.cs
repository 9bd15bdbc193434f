/*
 * Base for one search query that holds its raw file, its query type and its peptide hits.
 * Subclasses parse a header line into RawFile and QueryType, and they collect hits through Add.
 */
using System;
using BaseLibS.Mol;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Search{
	public abstract class AndromedaQuery : IDisposable{

		public QueryType QueryType{ get; set; }

		public String RawFile{ get; set; }

		/// <summary>
		/// Returns a ushort[] of modification indices when every name is a key of
		/// Tables.Modifications, and otherwise the original string array unchanged. An empty input
		/// gives an empty ushort[].
		/// </summary>
		internal static object TransformFixedMods(String[] fixedMods){
			ushort[] r = new ushort[fixedMods.Length];
			for(int i = 0; i < r.Length; i++){
				if(!Tables.Modifications.ContainsKey(fixedMods[i])) return fixedMods;
				Modification mod = Tables.Modifications[fixedMods[i]];
				r[i] = mod.Index;
			}
			return r;
		}

		public abstract AndromedaPeptide GetBestPeptide();

		public abstract AndromedaPeptide[]GetPeptides();

		public abstract void Dispose();

		public abstract void Add(int count, String line, ProteinSet proteinSet, int minLength);

		public abstract int Count{ get; }
	}
}
