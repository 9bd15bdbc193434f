using System;

namespace MsLib.Search
{
	/// <summary>
	/// Key of a cached theoretical fragment mass list: a peptide (by index) with its variable
	/// modifications and the options that change the list.
	/// </summary>
	public abstract class MassListKey : IDisposable
	{
		protected long peptideIndex;
		protected bool higherCharges;
		protected char[] fixedMassesAas;
		protected ushort nTermModification;
		protected ushort cTermModification;
		/// <summary>
		/// Modification indices followed by their positions; null for an unmodified peptide.
		/// </summary>
		protected ushort[] encodedMods;
		/// <summary>
		/// Cached hash code; 0 means not yet computed.
		/// </summary>
		protected int hash;

		public abstract override bool Equals(object obj);
		public abstract override int GetHashCode();
		public abstract void Dispose();
	}
}
