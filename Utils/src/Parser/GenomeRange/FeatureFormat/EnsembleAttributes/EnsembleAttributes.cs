/*
 * Defines biotype and transcript-tag vocabularies as enums without explicit values, so each
 * integer is the member's position: BioTypeEnum runs from 0 to 97 and TagEnum from 0 to 48. These
 * positions do not line up with the OldGff BioType, where ProteinCoding is 0 rather than 1, so a
 * cast between the two changes meaning. TagEnum, by contrast, lists the same members in the same
 * order as the OldGff Tag.
 */
namespace Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes
{
	/// <summary>
	/// See also http://www.ensembl.org/info/website/glossary/biotype.html
	/// Level: a
	/// </summary>
	public enum BioTypeEnum
	{
		/// <summary>
		/// Value 0, so an unassigned BioTypeEnum reads as Unknown, and ProteinCoding follows as 1.
		/// </summary>
		Unknown,
		ProteinCoding,
		MiRNA, // microRNA
		PiRNA, // piwi-interacting
		SnRNA, // small nuclear 
		MiscRNA, // other RNA
		Pseudogene, // not functional
		LincRNA, // long intracing non-protein coding
		SnoRNA, // small nucleolar RNA
		ProcessedTranscript,
		Rrna, // ribosomal RNA
		IgVGene,
		IgVPseudogene,
		IgCPseudogene,
		IgJPseudogene,
		IgDPseudogene,
		IgDGene,
		IgJGene,
		IgCGene,
		PolymorphicPseudogene,
		MtTrna,
		MtRrna,
		Dbsnp,
		EnsemblSanger,
		MusMusculusFuncgen6037M,
		ScRNAPseudogene,
		MtTrnaPseudogene,
		RrnaPseudogene,
		SnoRNAPseudogene,
		SnRNAPseudogene,
		TrnaPseudogene,
		MiscRNAPseudogene,
		TrCGene,
		TrDGene,
		TrJGene,
		TrVGene,
		TrVPseudogene,
		MiRNAPseudogene,
		Trna,
		NcRNA,
		Retrotransposed,
		SnlRNA,
		RetainedIntron,
		UnprocessedPseudogene,
		ProcessedPseudogene,
		NonsenseMediatedDecay,
		Antisense,
		DisruptedDomain,
		IgMGene,
		IgZGene,
		TranscribedUnprocessedPseudogene,
		TranscribedProcessedPseudogene,
		NonCoding,
		SenseOverlapping,
		Tec,
		UnitaryPseudogene,
		AmbiguousOrf,
		SenseIntronic,
		Prime3OverlappingNcrna,
		NcrnaHost,
		NonStopDecay,
		TrJPseudogene,
		SrpRNA,
		RNasePrna,
		TmRNA,
		MrpRNA,
		NonTranslatingCds,
		NonCodingCds,
		Prna,
		ClassIrna,
		ClassIiRNA,
		RNaseMrpRNA,
		TransposableElementGene,
		TransposableElement,
		Havana,
		Ensembl,
		EnsemblHavana,
		Insdc,
		TranslatedProcessedPseudogene,
		IgLvGene,
		TranslatedUnprocessedPseudogene,
		IgPseudogene,
		FlyBase,
		PreMiRNA,
		NontranslatedCds,
		TranscribedUnitaryPseudogene,
		KnownNcrna,
		WeizmannInstitute,
		OxfordFgu,
		Genoscope,
		ScaRNA,
		Ribozyme,
		Srna,
		VaultRna,
		MacroLncRNA,
		BidirectionalPromoterLncrna,
		LrgGene,
		/// <summary>
		/// Last member, value 97; members appended after it leave every existing value unchanged.
		/// </summary>
		Artifact
	}


	/// <summary>
	/// Tag
	/// http://www.ensembl.org/info/website/tutorials/transcript_SLEuk.html
	/// https://www.gencodegenes.org/gencode_tags.html
	/// Level: b
	/// </summary>
	public enum TagEnum
	{
		/// <summary>
		/// Value 0 and thus the default, since TagEnum has no None or Unknown member.
		/// </summary>
		Alternative3Utr,
		Alternative5Utr,
		ApprisPrincipal,
		ApprisCandidate,
		ApprisCandidateCcds,
		ApprisCandidateHighestScore,
		ApprisCandidateLongest,
		ApprisCandidateLongestCcds,
		ApprisCandidateLongestSeq,
		Basic,
		Bicistronic,
		CageSupportedTss,
		Ccds,
		CdsEndNf,
		CdsStartNf,
		DotterConfirmed,
		DownstreamAtg,
		ExpConf, // experimental confirmation (seen in a heading)
		InferredExonCombination,
		LowSequenceQuality,
		MRnaEndNf,
		MRnaStartNf,
		NagnagSpliceSite,
		NcRnaHost,
		NmdException,
		NmdLikelyIfExtended,
		NonAtgStart,
		NonCanonicalConserved,
		NonCanonicalGenomeSequenceError,
		NonCanonicalOther,
		NonCanonicalPolymorphism,
		NonCanonicalTec,
		NonCanonicalU12,
		NonSubmittedEvidence,
		NotBestInGenomeEvidence,
		NotOrganismSupported,
		OverlappingUOrf,
		Par,
		PseudoConsens,
		ReadthroughTranscript,
		RetainedIntronCds,
		RetainedIntronFinal,
		RetainedIntronFirst,
		RnaSeqSupportedOnly,
		RpSupportedTis,
		Seleno,
		SequenceError,
		UpstreamAtg,
		/// <summary>
		/// Value 48, the same number as OldGff Tag.Upstream_UOrf, so casts between the two agree
		/// but lookups by name differ here.
		/// </summary>
		UpstreamUOrf
	}
}
