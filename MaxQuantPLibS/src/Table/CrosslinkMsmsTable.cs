/*
 * Writes crosslink peptide-spectrum matches into an output table, one row per identification.
 * CreateColumns must run first, because every row cell is set by column name and the names must
 * match its list. FillAll opens each raw file's run and passes its three identification
 * collections to WriteCrosslinkIdentifications. That method takes the best candidate peptide and
 * fills sequences, proteins, scores and mass values. It decodes the tab-separated link pattern
 * into protein and peptide positions, and matches theoretical fragments to the spectrum to build
 * annotations. The static DoesKeepOnlyTargets flag controls both the Decoy column and which rows
 * are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Parse;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Search;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Data;
using static MsLib.Data.Psm.MsmsHit;

namespace MaxQuantPLibS.Table
{

    
    /// <summary>
    /// crosslink peptide or proteins table from Andromeda. 
    /// </summary>
    public class CrosslinkMsmsTable : VirtualDataTable
    {
        public CrosslinkMsmsTable(string name, string description, int rowCount) : base(name,
            description, rowCount)
        {
        }

        
        
        
        
        public override object[] GetRowData(long rowModel)
        {
            return null;
        }


        /// <summary>
        /// Column names here are the keys WriteCrosslinkIdentifications and WriteXlPattern write
        /// to, so renaming one means renaming it there too. The Decoy column is added under the
        /// same flag test the writer uses for its Decoy cell.
        /// </summary>
        public static void CreateColumns(DataTableWriterSerializer table)
        {
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data originates from.");
            table.AddColumn("Scan number", 80, ColumnType.Integer, "The RAW-file derived scan number of the MS/MS spectrum.");


            //these are really different. Crosslink-specific!
            
            table.AddColumn("Sequence1", 200, ColumnType.Sequence, "The AA sequence of the identified peptide 1.");
            table.AddColumn("Sequence2", 200, ColumnType.Sequence, "The AA sequence of the identified peptide 2.");
            table.AddColumn("Modified sequence1", 200, ColumnType.Sequence, "The AA sequence of the identified modified-peptide 1.");
            table.AddColumn("Modified sequence2", 200, ColumnType.Sequence, "The AA sequence of the identified modified-peptide 2.");
            table.AddColumn("Length1", 80, ColumnType.Integer, "The length of the peptide 1 sequence stored in the column \"Sequence\".");
            table.AddColumn("Length2", 80, ColumnType.Integer, "The length of the peptide 2 sequence stored in the column \"Sequence\".");
            table.AddColumn("Matches1", 80, ColumnType.Integer, "Number of fragments matching to peptide 1");
            table.AddColumn("Matches2", 80, ColumnType.Integer, "Number of fragments matching to peptide 2");
            if (!DoesKeepOnlyTargets)
            {
                table.AddColumn("Decoy", 80, ColumnType.String, "Decoy information");
            }
            table.AddColumn("Proteins1", 100, ColumnType.Sequence, "The identifiers of the proteins the identified peptide 1 is associated with.");
            table.AddColumn("Proteins2", 100, ColumnType.Sequence, "The identifiers of the proteins the identified peptide 2 is associated with.");
            // The Pro_, Pep_ and AA_ cells receive strings from WriteXlPattern:
            // semicolon-terminated lists such as "13;20;", a "-" marker, or empty text. Pro_
            // values are 1-based protein positions, Pep_ values 1-based peptide positions.
            table.AddColumn("Pro_InterLink1", 80, ColumnType.Integer, "The index of the inter-linked residue on Protein 1.");
            table.AddColumn("Pep_InterLink1", 80, ColumnType.Integer, "The index of the inter-linked residue on Peptide 1.");
            table.AddColumn("AA_InterLink1", 80, ColumnType.Sequence, "The linked residue of the Peptide 1.");
            table.AddColumn("Pro_InterLink2", 80, ColumnType.Integer, "The index of the inter-linked residue on Protein 2.");
            table.AddColumn("Pep_InterLink2", 80, ColumnType.Integer, "The index of the inter-linked residue on Peptide 2.");
            table.AddColumn("AA_InterLink2", 80, ColumnType.Sequence, "The linked residue of the Peptide 2.");
            table.AddColumn("Pro_IntraLink1a", 80, ColumnType.Integer, "The index of the first intra-linked/looplinked residue on Protein 1.");
            table.AddColumn("Pep_IntraLink1a", 80, ColumnType.Integer, "The index of the first intra-linked/looplinked residue on Peptide 1.");
            table.AddColumn("AA_IntraLink1a", 80, ColumnType.Sequence, "The first intra-linked/looplinked residue of the Peptide 1.");
            table.AddColumn("Pro_IntraLink1b", 80, ColumnType.Integer, "The index of the second intra-linked/looplinked residue on Protein 1.");
            table.AddColumn("Pep_IntraLink1b", 80, ColumnType.Integer, "The index of the second intra-linked/looplinked residue on Peptide 1.");
            table.AddColumn("AA_IntraLink1b", 80, ColumnType.Sequence, "The second intra-linked/looplinked residue of the Peptide 1.");
            table.AddColumn("Pro_IntraLink2a", 80, ColumnType.Integer, "The index of the first intra-linked/looplinked residue on Protein 2.");
            table.AddColumn("Pep_IntraLink2a", 80, ColumnType.Integer, "The index of the first intra-linked/looplinked residue on Peptide 2.");
            table.AddColumn("AA_IntraLink2a", 80, ColumnType.Sequence, "The first intra-linked/looplinked residue of the Peptide 2.");
            table.AddColumn("Pro_IntraLink2b", 80, ColumnType.Integer, "The index of the second intra-linked/looplinked residue on Protein 2.");
            table.AddColumn("Pep_IntraLink2b", 80, ColumnType.Integer, "The index of the second intra-linked/looplinked residue on Peptide 2.");
            table.AddColumn("AA_IntraLink2b", 80, ColumnType.Sequence, "The second intra-linked/looplinked residue of the Peptide 2.");
            // Unsaturated cells are filled from GetUnSatPatternResult, which reads the fourth and
            // fifth tab-separated fields of the link pattern.
            table.AddColumn("Pro_Unsaturated1", 80, ColumnType.Integer, "The index of the unsaturated/monolinked residue on Protein 1.");
            table.AddColumn("Pep_Unsaturated1", 80, ColumnType.Integer, "The index of the linked residue on Peptide 1.");
            table.AddColumn("AA_Unsaturated1", 80, ColumnType.Sequence, "The linked residue of the Peptide 1.");
            table.AddColumn("Pro_Unsaturated2", 80, ColumnType.Integer, "The index of the unsaturated/monolinked residue on Protein 2.");
            table.AddColumn("Pep_Unsaturated2", 80, ColumnType.Integer, "The index of the linked residue on Peptide 2.");
            table.AddColumn("AA_Unsaturated2", 80, ColumnType.Sequence, "The linked residue of the Peptide 2.");
                
            table.AddColumn("Charge", 70, ColumnType.Integer, "The charge state of the precursor ion.");
            // The m/z cell is derived from the peptide mass and charge in the writer, not read
            // from the spectrum.
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass-over-charge of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Double,
                "The charge corrected mass of the precursor ion.");
            table.AddColumn("Mass Error [ppm]", 70, ColumnType.Double,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion" +
                " in comparison to the predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Score", 70, ColumnType.Double, "Andromeda score for the best associated MS/MS spectrum.");
            // Filled by GetDeltaScore, which gives a negative value when a dipeptide candidate
            // ranks below the top candidate.
            table.AddColumn("Delta score", 70, ColumnType.Double, "Score difference to the second best identified peptide with a different amino acid sequence. Observing a negative value for cross-linked peptide means that the best score spectrum is assigned to a mono-linked or loop-linked peptides.");
            table.AddColumn("Partial score 1", 70, ColumnType.Double, "Partial Andromeda score for the best first peptide.");
            table.AddColumn("Partial score 2", 70, ColumnType.Double, "Partial Andromeda score for the best first peptide.");
            
            // The strings actually written are "SingleProtein", "Monolinked", "Looplinked",
            // "Monolinked+Looplinked", "InterProXL" and "IntraProXL", chosen in
            // GetCrosslinkingType.
            table.AddColumn("CrosslinkingType", 80, ColumnType.String, "The type of crosslinking, i)Single, ii)Monolinked, iii)Looplinked, iv)Inter-protein crosslinked and v)Intra-protein crosslinked");
            table.AddColumn("PEP", 70, ColumnType.Double, "PEP score for the best associated MS/MS spectrum.");
            // Holds matched peak labels joined with ';', each prefixed "alpha-" or "beta-" by the
            // peptide it came from.
            table.AddColumn("Annotation", 80, ColumnType.Sequence,"The fragment annotation of the PSM.");
            
        }
        
        /// <summary>
        /// Loops over raw files by index, so index i picks both the file path and its group
        /// parameters. For each file it writes the multi, isotope and peak identification sets in
        /// that order, so rows are grouped by file and then by source.
        /// </summary>
        public static void FillAll(DataTableWriterSerializer table, CombinedData combinedData,
            ProteinSet proteinSet, MaxQuantParams mqpar, bool hasProteinNames, bool hasGeneNames,
            EquatableArray<string>[] allEnzymes, string[] getInternalModifications)
        {
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var path = mqpar.FilePaths[i];
                // The group parameters supply the fixed modifications that later drive theoretical
                // fragment masses.
                var gp = mqpar.GetGroupParamsForFile(i);
                Run run = new Run(path);
                // Only the positive layer of each run is read.
                RunLayer run1 = run.GetPosLayer();
                IdentificationsCross withExistingSequenceCross = run1.MultiIdentificationsCross;
                IdentificationsCross isotopeIdentificationsCross = run1.IsotopeIdentificationsCross;
                IdentificationsCross isotopeIdentificationsCross1 = run1.PeakIdentificationsCross;
                

                WriteCrosslinkIdentifications(table, proteinSet, withExistingSequenceCross, run1, gp, mqpar);
                WriteCrosslinkIdentifications(table, proteinSet, isotopeIdentificationsCross, run1, gp, mqpar);
                WriteCrosslinkIdentifications(table, proteinSet, isotopeIdentificationsCross1, run1, gp,
                    mqpar);
            }
        }

        /// <summary>
        /// Appends one row per identification index in ids. Row data comes from the best Andromeda
        /// peptide, the raw file (scan metadata) and the MS/MS spectrum (fragment matching). A
        /// peptide without a second chain is treated as a single peptide: Sequence2 is "-", length,
        /// match and partial-score cells are 0, and the second protein is empty.
        /// </summary>
        private static void WriteCrosslinkIdentifications(IDataTable outputTable, ProteinSet proteinSet,
            IdentificationsCross ids, GenericRunLayer run, GroupParams gp, MaxQuantParams mqpar)
        {
            var rawFile = run.RawFileLayer;
            var msmsData = run.MsmsData;

            for (int i = 0; i < ids.Count; i++)
            {
                var bestPeptide = ids.GetBestAndromedaPeptide(i);
                bool isForward = bestPeptide.IsForward(proteinSet);
                // This reduces to: skip only when the flag is set and the best peptide is not
                // forward. With the flag false, every identification gets a row.
                if (isForward && DoesKeepOnlyTargets || !DoesKeepOnlyTargets)
                {
                    DataRow2 dataRow = outputTable.NewRow();
                
                    int scanNumber = ids.ScanNumbers[i];
                    // The scan number is converted to an MS2 index. That index selects the mass
                    // analyzer, and so the fragment tolerance settings, plus the fragmentation
                    // type used for annotation.
                    int rawIndex = rawFile.GetMs2IndexFromScanNumber(scanNumber);
                    MassAnalyzerEnum massAnalyzer = rawFile.GetMs2MassAnalyzer(rawIndex);
                    FragmentSpectrumSettings fss = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    FragmentationType fragType =
                        FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(rawIndex));
                    dataRow["Raw file"] = run.RawFileName;
                    dataRow["Scan number"] = scanNumber;

                
                    // The full candidate list at this index is only used for the delta score.
                    AndromedaPeptide[] bestPeptides = ids.GetPeptidesAt(i);
                    
                    var seq1 = bestPeptide.Peptide1.Sequence;
                    // The "-" placeholder matters downstream: GetTheoreticalAnnotation checks for
                    // it to choose single-peptide fragment prediction.
                    var seq2 = bestPeptide.Peptide2?.Sequence ?? "-";

                    dataRow["Sequence1"] =  seq1;
                    dataRow["Sequence2"] =  seq2;
                    dataRow["Length1"] =  bestPeptide.Peptide1.Sequence.Length;
                    dataRow["Length2"] = bestPeptide.Peptide2?.Sequence?.Length ?? 0;
                
                    dataRow["Matches1"] = bestPeptide.Peptide1.Nmatches;
                    dataRow["Matches2"] = bestPeptide.Peptide2?.Nmatches ?? 0;
                    
                    dataRow["Partial score 1"] =  bestPeptide.Peptide1.PartialScore;
                    dataRow["Partial score 2"] =  bestPeptide.Peptide2?.PartialScore ?? 0;
                    
                    // The modified sequence is built from the plain sequence and its modification
                    // state. Modified sequence2 is left unset when there is no second peptide.
                    PeptideModificationState pp1 = bestPeptide.Peptide1.Modifications.GetTrueModifications();
                    var modSe1 = MsUtil.GetModifiedSequence(seq1, pp1);
                    dataRow["Modified sequence1"] = modSe1;
                    
                    if (bestPeptide.Peptide2 != null)
                    {
                        PeptideModificationState pp2 = bestPeptide.Peptide2.Modifications.GetTrueModifications();
                        var modSe2 = MsUtil.GetModifiedSequence(seq2, pp2);
                        dataRow["Modified sequence2"] = modSe2;
                    }


                    // Only the first protein index of the peptide is used. A peptide shared by
                    // several proteins therefore reports one protein, and the decoy flag is taken
                    // from that protein alone.
                    var index1 = bestPeptide.Peptide1.ProteinIndex[0];
                    var protName = proteinSet.GetName(index1);
                    var isDecoy1 = proteinSet.GetIsDecoy(index1);
                    dataRow["Proteins1"] = protName;
                    string fasta1 = proteinSet.Get(protName).AaSequence;
                    
                    var linkedPatternData = bestPeptide.LinkPatternData;

                    // Ordinal IndexOf gives the 0-based offset of the first occurrence of the
                    // peptide in the protein, or -1 if absent. Adding 1-based peptide positions to
                    // this offset yields 1-based protein positions.
                    var pos1 = fasta1.IndexOf(seq1, StringComparison.Ordinal);
                    
                    
                    // -1 stands in for "no second peptide"; protein name, protein sequence and
                    // offset then default to empty text and -1.
                    var index2 = bestPeptide.Peptide2?.ProteinIndex[0] ?? -1;
                    var protName1 = index2 == -1 ? "" : proteinSet.GetName(index2);
                    dataRow["Proteins2"] = bestPeptide.Peptide2?.Sequence != null ?  protName1 : "";

                    string fasta2 = index2 == -1 ? "" : proteinSet.Get(protName1).AaSequence;
                    // An empty pattern string leaves all link arrays as single-element
                    // placeholders, which WriteXlPattern turns into empty cells.
                    var ptr = linkedPatternData?.ToString() ?? "";

                    var pos2 = index2 == -1 ? -1 : fasta2.IndexOf(seq2, StringComparison.Ordinal);
                    // A one-element array is the "no data" marker; parsed results always have
                    // three or six entries.
                    var interXlRes = new string[] {""};
                    var intraXlRes1 = new string[] {""};
                    var intraXlRes2 = new string[] {""};
                    var unSatXlRes1 = new string[] {""};
                    var unSatXlRes2 = new string[] {""};
                    
                    
                    //split
                    if (ptr.Length >0)
                    {
                        // The pattern must have at least five tab-separated fields: inter-link,
                        // intra-link on peptide 1, intra-link on peptide 2, unsaturated on peptide
                        // 1, unsaturated on peptide 2. Intra-links pass the same peptide and
                        // offset twice because both ends lie on one peptide.
                        interXlRes = GetXlPatternResult(ptr.Split('\t')[0], pos1, pos2,seq1,seq2);
                        intraXlRes1 = GetXlPatternResult(ptr.Split('\t')[1], pos1, pos1,seq1,seq1);
                        intraXlRes2 = GetXlPatternResult(ptr.Split('\t')[2], pos2, pos2,seq2,seq2);
                        unSatXlRes1 = GetUnSatPatternResult(ptr.Split('\t')[3], pos1,seq1);
                        unSatXlRes2 = GetUnSatPatternResult(ptr.Split('\t')[4], pos2,seq2);
                        
                    }
                        
                    WriteXlPattern(dataRow, interXlRes, intraXlRes1, intraXlRes2, unSatXlRes1, unSatXlRes2);
                    MaxQuantUtils.SetDouble(dataRow, "Score", bestPeptide.Score, 5);
                    // The delta score compares against the first dipeptide candidate's index, not
                    // only the runner-up.
                    MaxQuantUtils.SetDouble(dataRow, "Delta score", GetDeltaScore(bestPeptides, ids.GetFirstDipepIndex(i)), 5);
                
                    var mr = bestPeptide.Mass;
                    var charge = bestPeptide.Charge;
                    // m/z is the neutral mass divided by charge plus one proton mass. For example,
                    // mass 2000.0 at charge 2 gives 1000.0 + about 1.00728, so about 1001.007.
                    var mz = mr / charge + Molecule.massProton;
                
                    dataRow["Charge"] = charge;
                    MaxQuantUtils.SetDouble(dataRow,"Mass", mr, 5);
                    MaxQuantUtils.SetDouble(dataRow, "m/z", mz, 5);
                    MaxQuantUtils.SetDouble(dataRow, "Mass Error [ppm]", bestPeptide.MassErrorPpm, 5);

                    // For dipeptides, the decoy label combines both proteins' decoy flags.
                    // Otherwise it is set directly from the first protein alone. With the flag
                    // set, neither branch runs, matching the absent Decoy column.
                    if (!DoesKeepOnlyTargets && bestPeptide.IsDipeptide)
                    {
                        var isDecoy2 = proteinSet.GetIsDecoy(index2);
                        dataRow["Decoy"] = GetDecoyString(isDecoy1, isDecoy2);
                    }
                    else if (!DoesKeepOnlyTargets)
                    {
                        dataRow["Decoy"] = isDecoy1 ? "reverse" : "forward";
                    }
                
                    // Inter versus intra is decided by comparing the two first-protein names, so a
                    // single peptide compares against the empty second name.
                    dataRow["CrosslinkingType"] = GetCrosslinkingType(bestPeptide.IsDipeptide,
                        bestPeptide.IsLooplinkedPeptide, bestPeptide.IsMonolinkedPeptide,
                        protName, protName1);
                
                
                    MaxQuantUtils.SetDouble(dataRow,"PEP", bestPeptide.Pep, 5);
                    

                    PeakAnnotation[] pas;
                    bool[] isFromSecondSeq;
                    double[] intensities;
                    // Matching returns aligned arrays of labels, origin flags and intensities;
                    // only the labels and origin flags feed this row.
                    var matchedMasses = GetAnnotation(gp,seq1,seq2,fragType, bestPeptide, fss, charge, msmsData,
                        scanNumber, out pas, out isFromSecondSeq, out intensities);
                    string[] peakAnnotations = PeakAnnotation.ToStrings(pas);

                    // seq2 is never null here because it defaults to "-", so labels are always
                    // prefixed. Single peptides get an all-false flag array, so every label
                    // becomes "alpha-".
                    if (seq2 != null)
                    {
                        for (int j = 0; j < peakAnnotations.Length; j++)
                        {
                            peakAnnotations[j] = isFromSecondSeq[j] ? "beta-" + peakAnnotations[j] : "alpha-" + peakAnnotations[j];
                        }
                    }
                    
                    dataRow["Annotation"] = StringUtils.Concat(";", peakAnnotations);
                
                    outputTable.AddRow(dataRow);
                }
            }
        }

        /// <summary>
        /// Predicts fragment masses, then keeps only those whose closest observed peak lies within
        /// tolerance. The annotation and origin arrays are filtered by the same index list, so all
        /// returned arrays stay position-aligned.
        /// </summary>
        private static double[] GetAnnotation(GroupParams gp, string seq1, string seq2,FragmentationType fragType, AndromedaPeptide bestPeptide, FragmentSpectrumSettings fss,
            int charge, MsmsData msmsData, int scanNumber,
            out PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence, out double[] intensities)
        {
            double ms2Tol = fss.MatchTolerance;
            bool ms2TolInPpm = fss.MatchToleranceInPpm;

            double[] theoreticalMasses = GetTheoreticalAnnotation(gp, seq1, seq2, fragType, bestPeptide, fss, charge,
                out peakAnnotations, out isFromSecondSequence);

            var spectra = msmsData.GetSpectrumFromScanNumber(scanNumber);
            double[] masses = spectra.masses;

            var indices = new List<int>();
            var intenss = new List<double>();
            for (int i = 0; i < theoreticalMasses.Length; i++)
            {
                // A negative closest index is skipped before indexing into the spectrum.
                int j = masses.ClosestIndex(theoreticalMasses[i]);
                if (j < 0)
                {
                    continue;
                }
                var m1 = masses[j];
                // A ppm tolerance scales with the observed mass: 20 ppm at 500.0 gives 0.01, so a
                // theoretical 500.008 matches and 500.012 does not.
                var tol = ms2TolInPpm ? (ms2Tol * m1 * 1e-6) : ms2Tol;
                if (Math.Abs(m1 - theoreticalMasses[i]) > tol)
                {
                    continue;
                }
                indices.Add(i);
                intenss.Add(spectra.intensities[j]);
            }
                
            // Reusing one index list keeps masses, labels and flags in step. The intensity list
            // was built in the same loop order, so it lines up as well.
            theoreticalMasses = ArrayUtils.SubArray(theoreticalMasses, indices);
            peakAnnotations = ArrayUtils.SubArray(peakAnnotations, indices);
            isFromSecondSequence = ArrayUtils.SubArray(isFromSecondSequence, indices);
            intensities = intenss.ToArray();
            return theoreticalMasses;
        }

        /// <summary>
        /// Chooses single or paired prediction. A null or "-" second sequence means single, and the
        /// origin flags are then all false with the same length as the masses.
        /// </summary>
        private static double[] GetTheoreticalAnnotation(GroupParams gp, string seq1, string seq2,
            FragmentationType fragType, AndromedaPeptide bestPeptide, FragmentSpectrumSettings fss, int charge,
            out PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence)
        {
            if (seq2 == null || seq2.Equals("-"))
            {
                double[] theoMass = GetAnnotationSingle(gp, seq1, fragType, bestPeptide, fss, charge, out peakAnnotations);
                isFromSecondSequence = new bool[theoMass.Length];
                return theoMass;
            }
                
            return GetAnnotationPair(gp, seq1, seq2, fragType, bestPeptide, fss, charge, out peakAnnotations,
                out isFromSecondSequence);
        }

        /// <summary>
        /// Fragment prediction for one peptide, using the group's fixed modifications and the
        /// peptide's own modification state. No intensity model is applied, and a fresh empty
        /// modified-map is used per call.
        /// </summary>
        private static double[] GetAnnotationSingle(GroupParams gp, string seq1,
            FragmentationType fragType, AndromedaPeptide bestPeptide, FragmentSpectrumSettings fss, int charge,
            out PeakAnnotation[] peakAnnotations)
        {
            var mods = GetFixedAndLabelModifications(gp.fixedModifications, seq1);
            var modified = new Dictionary<ushort, Modification2>();

            var conflictingModMasses = MolUtil.GetConflictingModMasses(mods.GetAllInternalModifications().FromIndices());
            // Keys are sorted and values gathered in the same order, so B2[j] is the mass for site
            // B[j]. For example, keys {'S','C'} become B = ['C','S'] with B2 holding the C mass
            // then the S mass.
            char[] B = conflictingModMasses.Keys.ToArray();
            Array.Sort(B);
            double[] B2 = new double[B.Length];
            for (int j = 0; j < B2.Length; j++)
            {
                B2[j] = conflictingModMasses[B[j]];
            }

            // Protein N- and C-terminal modifications are pulled out of the full modification list
            // and passed to prediction separately.
            MolUtil.GetTerminalModifications(mods.GetAllModifications().FromIndices(),
                out var protNmod, out var protCmod);
            double[] theoMass = fragType.GetQueryMasses(modelL: new EmptyIntensityPredictionModel(), sequence1: seq1,
                siteCat1: null, siteCat2: null, diagnosticMzs: null, diagnosticIntensities: null,
                modInfo: new PeptideModificationInfo(mods), modifications1: bestPeptide.Peptide1.Modifications,
                fragType: fragType, charge: charge,
                hideEqual: false, includeIon: true, include2Ion: true, higherCharges: fss.HigherCharges,
                includeWater: fss.IncludeWater, includeAmmonia: fss.IncludeAmmonia, dependentLosses: fss.DependentLosses,
                conflictingMods: B2, conflictingModSites: B, protNmod: protNmod, protCmod: protCmod, modified: modified,
                peakAnnotations: out peakAnnotations, types: out _, charges: out _, neutralLosses: out _,
                seriesTypes: out _);
            return theoMass;
        }
        
        /// <summary>
        /// Same steps as GetAnnotationSingle, but modification sets of both peptides are
        /// concatenated and de-duplicated, so a shared modification is counted once. The second
        /// peptide's modifications are read, so Peptide2 must be non-null here. The origin flags
        /// mark which predicted fragments belong to seq2.
        /// </summary>
        private static double[] GetAnnotationPair(GroupParams gp, string seq1, string seq2,
            FragmentationType fragType, AndromedaPeptide bestPeptide, FragmentSpectrumSettings fss, int charge,
            out PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence)
        {
          
                        
            var mods1 = GetFixedAndLabelModifications(gp.fixedModifications, seq1);
            var mods2 = GetFixedAndLabelModifications(gp.fixedModifications, seq2);
            var modified = new Dictionary<ushort, Modification2>();

            var conflictingModMasses = MolUtil.GetConflictingModMasses(
                ArrayUtils.UniqueValues(
                    ArrayUtils.Concat(mods1.GetAllInternalModifications(), mods2.GetAllInternalModifications()))
                    .FromIndices());
            char[] B = conflictingModMasses.Keys.ToArray();
            Array.Sort(B);
            double[] B2 = new double[B.Length];
            for (int j = 0; j < B2.Length; j++)
            {
                B2[j] = conflictingModMasses[B[j]];
            }

            MolUtil.GetTerminalModifications(ArrayUtils
                    .UniqueValues(ArrayUtils.Concat(mods1.GetAllModifications(), mods2.GetAllModifications()))
                    .FromIndices(),
                out var protNmod, out var protCmod);
            double[] theMass = fragType.GetQueryMasses(modelL: new EmptyIntensityPredictionModel(), sequence1: seq1,
                sequence2: seq2, siteCat1: null, siteCat3: null, siteCat2: null, siteCat4: null, diagnosticMzs: null,
                diagnosticIntensities: null, theoLossMasses: null, theoLossIntensities: null,
                modInfo1: new PeptideModificationInfo(mods1), modInfo2: new PeptideModificationInfo(mods2),
                modifications1: bestPeptide.Peptide1.Modifications, modifications2: bestPeptide.Peptide2.Modifications,
                fragType: fragType, charge: charge,
                hideEqual: false, includeIon: true, include2Ion: true, higherCharges: fss.HigherCharges,
                includeWater: fss.IncludeWater, includeAmmonia: fss.IncludeAmmonia, dependentLosses: fss.DependentLosses,
                conflictingMods: B2, conflictingModSites: B, protNmod: protNmod, protCmod: protCmod, modified: modified,
                peakAnnotations: out peakAnnotations, types: out _, charges: out _, neutralLosses: out _,
                seriesTypes: out _, isFromSecondSequence: out isFromSecondSequence);
            return theMass;
        }

        /// <summary>
        /// Each array is either a one-element placeholder, which clears the cells, or a parsed
        /// result. Cross-link arrays use indices 0–2 for the first end (protein position, peptide
        /// position, residue) and 3–5 for the second. Unsaturated arrays use 0–2 in the same order.
        /// </summary>
        private static void WriteXlPattern(DataRow2 row, 
            string[] interXl, 
            string[] intraXl1, 
            string[] intraXl2, 
            string[] unsatXl1, 
            string[] unsatXl2)
        {

            // Any pattern string gives six entries, so when one is present these cells are always
            // written, possibly with empty text when the field held neither ';' nor '-'.
            if (interXl.Length > 1)
            {
                row["Pro_InterLink1"] = interXl[0];
                row["Pep_InterLink1"] = interXl[1];
                row["AA_InterLink1"] = interXl[2];
                row["Pro_InterLink2"] = interXl[3];
                row["Pep_InterLink2"] = interXl[4];
                row["AA_InterLink2"] = interXl[5];
            }
            else
            {
                row["Pro_InterLink1"] = "";
                row["Pep_InterLink1"] = "";
                row["AA_InterLink1"] = "";
                row["Pro_InterLink2"] = "";
                row["Pep_InterLink2"] = "";
                row["AA_InterLink2"] = "";
            }
            
            if (intraXl1.Length>1)
            {
                row["Pro_IntraLink1a"] = intraXl1[0];
                row["Pep_IntraLink1a"] = intraXl1[1];
                row["AA_IntraLink1a"] = intraXl1[2];
                row["Pro_IntraLink1b"] = intraXl1[3];
                row["Pep_IntraLink1b"] = intraXl1[4];
                row["AA_IntraLink1b"] = intraXl1[5];
            }
            else
            {
                row["Pro_IntraLink1a"] = "";
                row["Pep_IntraLink1a"] = "";
                row["AA_IntraLink1a"] = "";
                row["Pro_IntraLink1b"] = "";
                row["Pep_IntraLink1b"] = "";
                row["AA_IntraLink1b"] = "";
                
            }
            if (intraXl2.Length>1)
            {
                row["Pro_IntraLink2a"] = intraXl2[0];
                row["Pep_IntraLink2a"] = intraXl2[1];
                row["AA_IntraLink2a"] = intraXl2[2];
                row["Pro_IntraLink2b"] = intraXl2[3];
                row["Pep_IntraLink2b"] = intraXl2[4];
                row["AA_IntraLink2b"] = intraXl2[5];
                
            }
            else
            {
                row["Pro_IntraLink2a"] = "";
                row["Pep_IntraLink2a"] = "";
                row["AA_IntraLink2a"] = "";
                row["Pro_IntraLink2b"] = "";
                row["Pep_IntraLink2b"] = "";
                row["AA_IntraLink2b"] = "";
            }
            

            if (unsatXl1.Length>1)
            {
                row["Pro_Unsaturated1"] = unsatXl1[0];
                row["Pep_Unsaturated1"] = unsatXl1[1];
                row["AA_Unsaturated1"] = unsatXl1[2];
            }
            else
            {
                row["Pro_Unsaturated1"] = "";
                row["Pep_Unsaturated1"] = "";
                row["AA_Unsaturated1"] = "";
            }

            if (unsatXl2.Length>1)
            {
                row["Pro_Unsaturated2"] = unsatXl2[0];
                row["Pep_Unsaturated2"] = unsatXl2[1];
                row["AA_Unsaturated2"] = unsatXl2[2];
            }
            else
            {
                row["Pro_Unsaturated2"] = "";
                row["Pep_Unsaturated2"] = "";
                row["AA_Unsaturated2"] = "";
            }
            
        }

        /// <summary>
        /// Parses one link field of ';'-separated "a:b" pairs, with a a position on seq1 and b a
        /// position on seq2. Each output cell is a ';'-terminated list. A field without ';' but
        /// with '-' yields "-" everywhere; otherwise every cell is empty. Example: offset 10 and
        /// part "3:0" with offset 4 gives first end 13, 3, seq1[2] and second end 5, 1, seq2[0].
        /// </summary>
        private static string[] GetXlPatternResult(string linkedPatternResultStr, int firstindexseq1,int firstindexseq2, string seq1, string seq2)
        {
            var results = new string[6]; 
            var ptr = linkedPatternResultStr;
            var num1 = "";
            var num2 = "";
            var aa1 = "";
            var protindexB = "";
            var peptideindexB = "";
            var aaB = "";

            if (ptr.Contains(";"))
            {
                // Dropping empty entries keeps a trailing ';' from producing an empty part. Parts
                // lacking ':' are skipped, and a non-numeric position makes int.Parse throw.
                var parts = ptr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var part in parts)
                {
                    if (part.Contains(":"))
                    {
                        var peptideindex1 = int.Parse(part.Split(':')[0]);
                        var protindex1 = firstindexseq1 + peptideindex1;
                        if (firstindexseq1 == 0 && peptideindex1 == 0)
                        {
                            protindex1++;
                            peptideindex1++;
                        }

                        // Position 0 is raised to 1 along with its protein position, so positions
                        // 0 and 1 both report the first residue. Combined with the previous test,
                        // any 0 ends up as 1.
                        if (peptideindex1 == 0)
                        {
                            protindex1++;
                            peptideindex1++;
                        }

                        num1 = num1 + protindex1 + ";";
                        num2 = num2 + peptideindex1 + ";";
                        if ( peptideindex1==0) {
                            peptideindex1++;
                        }

                        // Turns the reported 1-based position into a 0-based index for reading the
                        // residue character; a position beyond the sequence length throws.
                        if ( peptideindex1!=0) {
                            peptideindex1--;
                        }
                        var aa11 = seq1.ToCharArray()[peptideindex1];
                        aa1 = aa1 + aa11 + ";";


                        var peptideindex2 = int.Parse(part.Split(':')[1]);
                        var protindex2 = firstindexseq2 + peptideindex2;
                        if (firstindexseq2 == 0 && peptideindex2 == 0)
                        {
                            protindex2++;
                            peptideindex2++;
                        }

                        // Same 0-to-1 raise for the second end, keeping protein and peptide
                        // positions consistent.
                        if (peptideindex2 == 0)
                        {
                            protindex2++;
                            peptideindex2++;
                        }

                        protindexB = protindexB + protindex2 + ";";
                        peptideindexB = peptideindexB + peptideindex2 + ";";
                        if ( peptideindex2!=0) {
                            peptideindex2--;
                        }
                        var aa21 = seq2.ToCharArray()[peptideindex2];
                        aaB = aaB + aa21 + ";";



                    }
                }
            }
            else if (ptr.Contains("-"))
            {
                num2 = "-";
                num1 = "-";
                aa1 = "-";
                peptideindexB = "-";
                protindexB = "-";
                aaB = "-";
            }
            
            results[0]= num1;
            results[1]= num2;
            results[2]= aa1;
            results[3] = protindexB;
            results[4] = peptideindexB;
            results[5] = aaB;
            return results;

        }
        
        
        /// <summary>
        /// Parses a ';'-separated list of single positions on one peptide into protein positions,
        /// peptide positions and residues. It uses the same 0-to-1 raise and '-' fallback as
        /// GetXlPatternResult. Example: offset 10 and "0;4;" gives protein "11;14;", peptide
        /// "1;4;", residues seq[0] and seq[3].
        /// </summary>
        private static string[] GetUnSatPatternResult(string linkedPatternResultStr, int firstindexseq, string seq)
        {
            var results = new string[3]; 
            var num1 = "";
            var num2 = "";
            var aa1 = "";
            if (linkedPatternResultStr.Contains(";"))
            {
                var parts = linkedPatternResultStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var part in parts)
                {
                    var peptideindex1 = int.Parse(part);
                    var protindex1 = firstindexseq + peptideindex1;
                    if (firstindexseq == 0 && peptideindex1 == 0)
                    {
                        protindex1++;
                        peptideindex1++;
                    }

                    if (peptideindex1 == 0)
                    {
                        peptideindex1++;
                        protindex1++;
                    }


                    num1 = num1 + peptideindex1 + ";";
                    num2 = num2 + protindex1 + ";";
                    if ( peptideindex1!=0) {
                        peptideindex1--;
                    }
                    aa1 = aa1 + seq.ToCharArray()[peptideindex1] + ";";


                }
            }
            else if (linkedPatternResultStr.Contains("-"))
            {
                num1 = "-";
                num2 = "-";
                aa1 = "-";
            }

            // num2 holds protein positions and num1 peptide positions, so the output order matches
            // the Pro_, Pep_, AA_ column order used by WriteXlPattern.
            results[0]= num2;
            results[1]= num1;
            results[2]= aa1;
            return results;

        }

        /// <summary>
        /// Dipeptides are labeled by comparing protein names: equal means "IntraProXL", otherwise
        /// "InterProXL". Non-dipeptides are checked for monolinks first, then looplinks; a peptide
        /// with neither stays "SingleProtein". protId1 must be non-null for Equals.
        /// </summary>
        private static string GetCrosslinkingType(bool isDipeptide, bool isLooplinked, bool isMonolinked, string protId1,
            string protId2)
        {
            var type = "SingleProtein";
            if (isDipeptide)
            {
                 type = "InterProXL";
                if (protId1.Equals(protId2))
                {
                    type = "IntraProXL";
                }
            }
            else
            {
                if (isMonolinked)
                {
                    type = isLooplinked ? "Monolinked+Looplinked" : "Monolinked";
                }
                else
                {
                    if (isLooplinked)
                    {
                        type = "Looplinked";
                    }
                }
            }
                
            return type;

        }

        

        /// <summary>
        /// When the first dipeptide candidate is not at index 0, this returns its score minus the
        /// top score, which is zero or negative. Otherwise it returns top minus second, or just the
        /// top score if only one candidate exists. Example: scores [50, 42] give 8 with index 0 and
        /// -8 with index 1.
        /// </summary>
        static double GetDeltaScore(AndromedaPeptide[] px,int dipepInd)
        {
            if(dipepInd>0)
                return px[dipepInd].Score - px[0].Score;
            return px.Length == 1 ? px[0].Score : px[0].Score - px[1].Score;
        }
        
        /// <summary>
        /// Both decoy gives "reverse", exactly one gives "mixed", neither gives "forward".
        /// </summary>
        static string GetDecoyString(bool d1, bool d2)
        {
            if (d1 & d2)
                return "reverse";
            return d1 || d2 ? "mixed" : "forward";
        }

        /// <summary>
        /// Shared by CreateColumns and WriteCrosslinkIdentifications, which must agree so a Decoy
        /// column exists exactly when rows write to it. While false, every identification is
        /// written and decoy labels are included.
        /// </summary>
        private static bool DoesKeepOnlyTargets = false;


    }
}
