/*
 * Enumerates older GFF/GTF annotation vocabularies, namely biotypes, object types and transcript
 * tags, each numbered by declaration position from 0 with no explicit values. Names and order
 * differ from the EnsembleAttributes enums, so values cannot be cast across, except for Tag, whose
 * order matches TagEnum.
 */
namespace Utils.Parser.GenomeRange.OldGff
{
	/// <summary>
	/// See also http://www.ensembl.org/info/genome/genebuild/biotypes.html
	/// Level: a
	/// </summary>
	public enum BioType
	{
		/// <summary>
		/// Value 0 and the default, so an unassigned BioType reads as ProteinCoding, not Unknown.
		/// </summary>
		ProteinCoding,
		MiRna, // microRNA
		SnRna, // small nuclear 
		MiscRna, // other RNA
		Pseudogene, // not functional
		LincRna, // long intracing non-protein coding
		SnoRna, // small nucleolar RNA
		ProcessedTranscript,
		RRna, 
		IgVgene,
		IgDgene,
		IgJgene,
		IgCgene,
		PolymorphicPseudogene,
		MttRna,
		MtrRna,
		DbSnp,
		EnsemblSanger,
		MusMusculusFuncgen6037M,
		ScRnaPseudogene,
		MttRnaPseudogene,
		RRnaPseudogene,
		SnoRnaPseudogene,
		SnRnaPseudogene,
		TRnaPseudogene,
		MiscRnaPseudogene,
		TrCgene,
		TrJgene,
		TrVgene,
		TrVpseudogene,
		MiRnaPseudogene,
		IgVpseudogene,
		IgCpseudogene,
		IgJpseudogene,
		TRna,
		NcRna,
		Retrotransposed,
		SnlRna,
		RetainedIntron,
		UnprocessedPseudogene,
		NonsenseMediatedDecay,
		Antisense,
		ProcessedPseudogene,
		DisruptedDomain,
		IgmGene,
		IgzGene,
		TranscribedUnprocessedPseudogene,
		NonCoding,
		SenseOverlapping,
		Tec,
		TranscribedProcessedPseudogene,
		UnitaryPseudogene,
		AmbiguousOrf,
		SenseIntronic,
		ThreePrimeOverlappingNcrna,
		NcrnaHost,
		NonStopDecay,
		TrDgene,
		TrjPseudogene,
		SrpRna,
		RnasePRna,
		TmRna,
		MrpRna,
		NontranslatingCds,
		NonCodingCds,
		PRna,
		ClassIRna,
		ClassIIRna,
		RNaseMrpRna,
		TransposableElement,
		Havana,
		Ensembl,
		EnsemblHavana,
		Insdc,
		FlyBase,
		TranslatedProcessedPseudogene,
		IgLvGene,
		TranslatedUnprocessedPseudogene,
		IgPseudogene,
		PreMiRna,
		NontranslatedCds,
		TranscribedUnitaryPseudogene,
		KnownNcrna,
		WeizmannInstitute,
		OxfordFgu,
		Genoscope,
		ScaRNA,
		/// <summary>
		/// Last member, value 87; members added above it shift this number, but members added after
		/// it do not.
		/// </summary>
		Unknown
	}


	/// <summary>
	/// Exon is 0 and the default; Empty is 8 and Selenocysteine 13.
	/// </summary>
	public enum GtfObjectType
	{
		Exon,
		Cds,
		StartCodon,
		StopCodon,
		Snp,
		InDel,
		Mixed,
		Substitution,
		Empty, // used when (up- or down-)stream sequence is requested while the annotation has no (up- or down-)stream 
		RegulatoryFeature,
		Gene,
		Transcript,
		Utr,
		Selenocysteine
	}

	/// <summary>
	/// see http://www.ensembl.org/info/website/tutorials/transcript_SLEuk.html
	/// </summary>
	public enum Tag
	{
		/// <summary>
		/// Value 0 and the default; members run in the same order as TagEnum, up to value 48.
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
		ExpConf,			// experimental confirmation (seen in a heading)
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
		/// The underscored name differs from TagEnum.UpstreamUOrf; both are 48, so casts match but
		/// Enum.Parse by name does not.
		/// </summary>
		Upstream_UOrf
	}
}
