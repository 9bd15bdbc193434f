/*
 * Holds plain enums for molecular variation, site annotation and small-molecule database
 * references. None of them sets explicit values, so each member's integer is its position counted
 * from 0, and inserting or reordering members shifts every later value. VariationType,
 * SiteFunctionQualifier and SiteProcess start with Unknown, so an unassigned field of those types
 * reads as Unknown.
 */
namespace Utils.Mol
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum VariationClass
	{
		/// <summary>
		/// Sole member, so the only named VariationClass value is 0.
		/// </summary>
		Unknown
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum VariationType
	{
		Unknown,
		Disease,
		Polymorphism
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum SiteFunctionQualifier
	{
		Unknown,
		Regulation,
		Inhibited,
		Induced,
		Altered
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum SitePositionStatus
	{
		/// <summary>
		/// Equal, not Unknown, holds value 0, so an unassigned SitePositionStatus reads as Equal.
		/// </summary>
		Equal,
		Unknown
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum SiteProcess
	{
		Unknown,
		Translation,
		CellAdhesion,
		Apoptosis,
		Transcription,
		CellGrowth,
		CellDifferentiation,
		CellMotility,
		CytoskeletalReorganization,
		SignalingPathwayRegulation,
		CellCycleRegulation,
		Endocytosis,
		Carcinogenesis,
		Exocytosis,
		ChromatinOrganization,
		Autophagy,
		RnaSplicing,
		DnaRepair,
		RnaStability
	}


	/// <summary>
	/// Level: c
	/// </summary>
	public enum SmallMoleculeDbAccessionType
	{
		/// <summary>
		/// This enum has no Unknown member, so KeggCompoundAccession is 0 and the default.
		/// </summary>
		KeggCompoundAccession,
		CasRegistryNumber,
		BeilsteinRegistryNumber,
		UmBbdCompId,
		LipidMapsInstanceAccession,
		KeggDrugAccession,
		GmelinRegistryNumber,
		LipidMapsClassAccession,
		PdbeChemAccession,
		KeggGlycanAccession,
		ComeAccession,
		ResidAccession,
		MolBaseAccession,
		DrugBankAccession,
		PdbAccession,
		PatentAccession,
		ReaxysRegistryNumber,
		WebElementsAccession,
		PubMedCitation,
		MetaCycAccession,
		AgricolaCitation,
		WikipediaAccession,
		HmdbAccession,
		ChineseAbstractsCitation,
		PubchemAccession,
		ChemspiderAccession,
		ChemIDplusAccession,
		PubMedCentralCitation,
		CiteXploreCitation,
		Eth,
		ChEmblCompound,
		KnapsackAccession,
		YmdbAccession,
		EcmdbAccession,
		SmidbAccession,
		PesticidesAccession
	}


	/// <summary>
	/// Level: c
	/// </summary>
	public enum SmallMoleculeDbType
	{
		/// <summary>
		/// Patent is 0 and so the default SmallMoleculeDbType.
		/// </summary>
		Patent,
		Iedb,
		IntAct,
		Reactome,
		UniProt,
		ArrayExpressAtlas,
		PubChem,
		SabioRk,
		BioModels,
		Brenda,
		Rhea,
		IntEnz,
		NmrShiftDb,
		Golm,
		Nursa,
		EnzymePortal,
		MassBank,
		ArrayExpress,
		ChEMBL
	}
}
