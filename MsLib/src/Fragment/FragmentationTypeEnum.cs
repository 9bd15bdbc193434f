namespace MsLib.Fragment
{
	/// <summary>
	/// Fragmentation methods as reported by the raw files. The lower-case names are the spellings
	/// the raw-file readers use for the same values.
	/// </summary>
	public enum FragmentationTypeEnum
	{
		None = 0,
		Cid = 1,
		Hcd = 2,
		Etd = 3,
		Pqd = 4,
		Ethcd = 5,
		Etcid = 6,
		Uvpd = 7,
		Mpd = 8,
		Unknown = 9,
		none = None,
		cid = Cid,
		hcd = Hcd,
		etd = Etd,
		pqd = Pqd,
		mpd = Mpd,
		// ETD with supplemental HCD activation (EThcD) and with supplemental CID activation (ETciD).
		etciD = Ethcd,
		etcaD = Etcid,
		// Upper-case names as written to apl peak lists (fragmentation=HCD).
		NONE = None,
		CID = Cid,
		HCD = Hcd,
		ETD = Etd,
		PQD = Pqd,
		ETHCD = Ethcd,
		ETCID = Etcid,
		UVPD = Uvpd,
		MPD = Mpd,
		// Descriptive spellings: collision-induced dissociation, higher-energy (collisional) dissociation.
		COLLISIONINDUCEDDISSOCIATION = Cid,
		DissociationHigh = Hcd
	}
}
