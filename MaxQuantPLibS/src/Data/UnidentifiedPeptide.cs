/*
 * Collects, for one unidentified feature with an averaged mass, calibrated retention time and
 * charge, the multiplet evidence found across raw files, and stores many such features on disk. An
 * UnidentifiedPeptide is built either from a MassList, which fills its file and multiplet index
 * arrays, or from a binary stream read in the order Write uses. AddMatches then appends evidence
 * for multiplets whose calibrated time falls within tolerance, and intensity, ratio and reporter
 * queries filter that evidence by raw file before handing it to ProteinRatiosAndSignificance.
 * UnidentifiedPeptideList appends serialized peptides to a path + ".DataU" file, keeps their byte
 * offsets, and reads peptides back by seeking.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Reporter;
using MaxQuantPLibS.Search;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Util;


namespace MaxQuantPLibS.Data
{
    public class UnidentifiedPeptide
    {
        /// <summary>
        /// Grows through AddMatches; it starts empty for peptides built from a MassList.
        /// </summary>
        internal List<UnidentifiedMultipletEvidence> Evidence { get; }
        public double Mass { get; }
        public double CalibratedRetentionTime { get; }
        public int Charge { get; }
        internal int Id { get; set; }
        /// <summary>
        /// Parallel to FileIndices: entry i of both comes from entry i of the source MassList.
        /// </summary>
        public int[] MultipletIndices { get; }
        public int[] FileIndices { get; }


        /// <summary>
        /// Fields are read in the same order Write emits them, so changing one side without the
        /// other corrupts every later read. Each evidence record is cast to
        /// UnidentifiedMultipletEvidence, so any other stored evidence type throws
        /// InvalidCastException.
        /// </summary>
        public UnidentifiedPeptide(BinaryReader reader)
        {
            int nEv = reader.ReadInt32();
            Evidence = new List<UnidentifiedMultipletEvidence>();
            for (int i = 0; i < nEv; i++)
            {
                Evidence.Add((UnidentifiedMultipletEvidence)AbstractEvidence.Read(reader));
            }
            Mass = reader.ReadDouble();
            CalibratedRetentionTime = reader.ReadDouble();
            Charge = reader.ReadInt32();
            Id = reader.ReadInt32();
            MultipletIndices = FileUtils.ReadInt32Array(reader);
            FileIndices = FileUtils.ReadInt32Array(reader);
        }

        /// <summary>
        /// Copies averaged mass, calibrated time and charge from the MassList, plus one file index
        /// and one multiplet index per list entry; evidence is added later through AddMatches.
        /// </summary>
        public UnidentifiedPeptide(MassList ml, int id)
        {
            Evidence = new List<UnidentifiedMultipletEvidence>();
            Mass = ml.AvMass;
            CalibratedRetentionTime = ml.AvCalibTime;
            Charge = ml.Charge;
            Id = id;
            FileIndices = new int[ml.Count];
            MultipletIndices = new int[ml.Count];
            for (int i = 0; i < ml.Count; i++)
            {
                FileIndices[i] = ml.GetFileIndex(i);
                MultipletIndices[i] = ml.GetMultipletIndex(i);
            }
        }

        /// <summary>
        /// Returns the hit with the lowest Pep among each evidence's own best hit, or null when no
        /// evidence has a hit. The strict less-than keeps the first of equal values. Example: best
        /// hits with Pep 0.02, null and 0.01 yield the 0.01 hit.
        /// </summary>
        internal MsmsHit GetBestPeptideHit()
        {
            double bestPep = double.MaxValue;
            MsmsHit bestHit = null;
            foreach (var ev in Evidence)
            {
                var hit = ev.GetBestPepMsmsHit();
                if (hit != null && hit.Pep < bestPep)
                {
                    bestPep = hit.Pep;
                    bestHit = hit;
                }
            }
            return bestHit;
        }

        /// <summary>
        /// Layout is evidence count, each evidence, Mass, CalibratedRetentionTime, Charge, Id,
        /// MultipletIndices, then FileIndices. The BinaryReader constructor reads it back in this
        /// order.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Evidence.Count);
            foreach (var ev in Evidence)
            {
                ev.Write(writer);
            }
            writer.Write(Mass);
            writer.Write(CalibratedRetentionTime);
            writer.Write(Charge);
            writer.Write(Id);
            FileUtils.Write(MultipletIndices, writer);
            FileUtils.Write(FileIndices, writer);
        }

        /// <summary>
        /// Builds a new ascending array of evidence Ids on each access; for example, Ids 7, 2, 5
        /// give [2, 5, 7].
        /// </summary>
        internal int[] EvidenceIDs
        {
            get
            {
                var evidence = Evidence;
                var result = new int[evidence.Count];
                for (int i = 0; i < result.Length; ++i)
                {
                    result[i] = evidence[i].Id;
                }
                System.Array.Sort(result);
                return result;
            }
        }

        /// <summary>
        /// ToArray returns a new array, so changes to it do not touch Evidence.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence()
        {
            return Evidence.ToArray();
        }

        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar)
        {
            return Evidence.ToArray();
        }

        /// <summary>
        /// Keeps evidence whose RawFileIndex is in fileIndices, preserving order. fileIndices must
        /// be non-null here, unlike in GetMsmsEvidenceRestricted.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
        {
            var result = new List<MultipletEvidence>();
            foreach (var ev in Evidence)
            {
                if (fileIndices.Contains(ev.RawFileIndex))
                {
                    result.Add(ev);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Keeps only evidence that implements IMsmsEvidence. A null fileIndices means no file
        /// filter, which the reporter-intensity overload without file indices relies on.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
        {
            var result = new List<IMsmsEvidence>();
            foreach (var ev in Evidence)
            {
                if (ev is IMsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    {
                        result.Add((IMsmsEvidence)ev);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Adds one evidence for a multiplet in one raw file if its calibrated retention time lies
        /// within timeTol of matchTime. It adds MS/MS-backed evidence when the peak list links
        /// MS/MS scans to the multiplet, and multiplet-only evidence otherwise.
        /// </summary>
        public void AddMatches(int fileIndex, int multipletId, MaxQuantLibS.Data.Multiplet multiplet, MsLib.Raw.RawFileLayer rf, PeakListLayer peakList, byte multiplicity, double matchTime, double timeTol, MaxQuantParams mqpar, ReporterQuantResult rqr, GroupParams param)
        {
            double calibRt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
            // The negated <= makes a NaN difference fail too and return early. Example: with
            // matchTime 30.0 and timeTol 0.5, calibRt 30.4 gives 0.4 and is kept, while 30.6 gives
            // 0.6 and is dropped.
            if (!(System.Math.Abs(calibRt - matchTime) <= timeTol))
            {
                return;
            }
            var ids = peakList.GetMsmsIdsForMultiplet(multipletId);
            if (ids.Length > 0)
            {
                var e = new UnidentifiedMultipletMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                    (float) calibRt, matchTime, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios,
                    multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection,
                    multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
                // Reporter results are attached only for ReporterIon run types. The two branches
                // are chosen by name-based Equals, and a ReporterIon type matching neither adds
                // none.
                if (param.lcmsRunType is ReporterIon) {
                    foreach (var id in ids)
                    {
                        if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs2)) {
                            // MS2 reporter quantification gives one result per linked MS/MS scan
                            // id.
                            var r = Identifications.GetReporterResultMs2(peakList, rqr, id);
                            e.AddReporterResult(r);
                        }
                        else if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3)) {
                            // For MS3, each MS/MS id maps to its dependent MS3 scan indices in the
                            // raw file, each giving one result, so two MS3 scans for one id add
                            // two results.
                            var inds = rf.Ms2DependentMs3Inds[id];
                            foreach (var ie in inds)
                            {
                                var r = Identifications.GetReporterResultMs3(rqr, ie);
                                e.AddReporterResult(r);
                            }
                        }
                    }
                }
                // Added only after all reporter results are attached.
                Evidence.Add(e);
            }
            else
            {
                Evidence.Add(new UnidentifiedMultipletOnlyEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                    (float) calibRt, matchTime, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios,
                    multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection,
                    multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans));
            }
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of all evidence and sorts them ascending; duplicates
        /// across evidence are kept.
        /// </summary>
        internal int[] MsmsIDs
        {
            get
            {
                var result = new List<int>();
                foreach (var ev in Evidence)
                {
                    result.AddRange(ev.MsmsHitIds);
                }
                result.Sort();
                return result.ToArray();
            }
        }

        /// <summary>
        /// Always a one-element array holding Charge.
        /// </summary>
        internal int[] Charges
        {
            get
            {
                return (new[]
                {
                    Charge
                });
            }
        }

        /// <summary>
        /// Each GetIntensity overload restricts evidence, either all of it or by raw file, and
        /// passes an empty isotope evidence array, so only multiplet evidence contributes. The
        /// which argument is passed through unchanged.
        /// </summary>
        public double GetIntensity(CombinedData combinedData, int which, MaxQuantParams mqpar)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, mqpar), new IsotopeMsmsEvidence[0], which);
        }

        public double GetIntensity(CombinedData combinedData, MaxQuantParams mqpar)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, mqpar), new IsotopeMsmsEvidence[0]);
        }

        public double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, int which, MaxQuantParams mqpar)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar), new IsotopeMsmsEvidence[0], which);
        }

        public double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, MaxQuantParams mqpar)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar), new IsotopeMsmsEvidence[0]);
        }

        /// <summary>
        /// Computes ratio statistics between ind1 and ind2 over all evidence, using
        /// mqpar.advancedRatios and mqpar.pvalThres; the results come back through the out
        /// parameters.
        /// </summary>
        public void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, int ind1, int ind2, MaxQuantParams mqpar, out RatioEstimation ratioEstimation)
        {
            var evs = GetMultipletEvidenceRestricted(combinedData, mqpar);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evs, new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Same as the overload above, but restricted to evidence from rawFileIndices.
        /// </summary>
        public void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar, out RatioEstimation ratioEstimation)
        {
            var evs = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, evs, new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Returns true as soon as any evidence comes from one of rawFileIndices, and false when
        /// there is no evidence.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices)
        {
            foreach (var ev in Evidence)
            {
                if (rawFileIndices.Contains(ev.RawFileIndex))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires both RawFileIndex and MultipletId to match, with labelIndex compared against
        /// MultipletId.
        /// </summary>
        internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex)
        {
            foreach (var ev in GetMultipletEvidence())
            {
                if (ev.RawFileIndex == fileIndex && ev.MultipletId == labelIndex)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Only IMsmsEvidence from rawFileIndices counts. The group settings supply the filters,
        /// and the complementary flag is true whenever the complementary reporter type is not None.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar, GroupParams gp)
        {
            var evs = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinRatiosAndSignificance.GetReporterIntensities(gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, mult, evs, out intens, out intensNotCorrected,
                out counts, gp.complementaryReporterType != ComplementaryReporterType.None);
        }

        /// <summary>
        /// Same as above but without a file filter; it passes null fileIndices.
        /// </summary>
        public void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar, GroupParams gp)
        {
            var evs = GetMsmsEvidenceRestricted(combinedData, null, mqpar);
            ProteinRatiosAndSignificance.GetReporterIntensities(gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, mult, evs, out intens, out intensNotCorrected,
                out counts, gp.complementaryReporterType != ComplementaryReporterType.None);
        }

    }

    /// <summary>
    /// Random-access store of UnidentifiedPeptide records. The write phase uses the path
    /// constructor, Add, FillingFinished and Write, the read phase uses Get, and the offset list
    /// links the two.
    /// </summary>
    public class UnidentifiedPeptideList : System.IDisposable
    {
        private string path;
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        private UnidentifiedPeptide cachedPeptide;
        /// <summary>
        /// Byte offset of each peptide in the .DataU file; the list index equals the peptide index.
        /// </summary>
        private List<long> filePosList = new List<long>();
        /// <summary>
        /// -1 means nothing is cached yet.
        /// </summary>
        private int cachedPeptideIndex = -1;

        /// <summary>
        /// Opens the .DataU file for writing; only lists made this way can Add.
        /// </summary>
        public UnidentifiedPeptideList(string path)
        {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".DataU");
        }

        /// <summary>
        /// Reads the offset list written by Write. No writer is opened, so Add would fail on the
        /// null writer, and the .DataU file is opened later by Get.
        /// </summary>
        public UnidentifiedPeptideList(BinaryReader reader, string path)
        {
            this.path = path;
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                filePosList.Add(reader.ReadInt64());
            }
        }

        /// <summary>
        /// Records the stream position before writing, so the offset points to the start of this
        /// record.
        /// </summary>
        public void Add(UnidentifiedPeptide pep)
        {
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        public int Count => filePosList.Count;

        /// <summary>
        /// A repeated index returns the same cached object without reading. Otherwise the reader is
        /// opened on first use, seeks to the offset and deserializes, replacing the cache. Example:
        /// Get(3), Get(3), Get(4) reads twice.
        /// </summary>
        public UnidentifiedPeptide Get(int i)
        {
            if (i == cachedPeptideIndex)
            {
                return cachedPeptide;
            }
            if (dataReader == null)
            {
                dataReader = FileUtils.GetBinaryReader(path + ".DataU");
            }
            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new UnidentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }

        /// <summary>
        /// Only the .DataU data file is deleted; an offset index written by Write at path is left
        /// as is.
        /// </summary>
        public void Delete()
        {
            CloseIo();
            File.Delete(path + ".DataU");
        }

        /// <summary>
        /// Renames the .DataU file and repoints path, so later Get and Write calls use the new
        /// location. The offsets stay valid because the content is unchanged.
        /// </summary>
        public void Move(string path1)
        {
            CloseIo();
            File.Move(path + ".DataU", path1 + ".DataU");
            path = path1;
        }

        /// <summary>
        /// Nulls each stream after closing it, so repeated calls do nothing and Get can reopen the
        /// reader when needed.
        /// </summary>
        public void CloseIo()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataWriter != null)
            {
                dataWriter.Close();
                dataWriter = null;
            }
        }

        /// <summary>
        /// Like Move, but the original file remains and this list then reads from the copy.
        /// File.Copy throws if the target already exists.
        /// </summary>
        public void Copy(string path1)
        {
            CloseIo();
            File.Copy(path + ".DataU", path1 + ".DataU");
            path = path1;
        }

        /// <summary>
        /// Writes the offset index to path itself, not to .DataU: the count, then each offset,
        /// which is the layout the BinaryReader constructor reads.
        /// </summary>
        public void Write()
        {
            var writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (var p in filePosList)
            {
                writer.Write(p);
            }
            writer.Close();
        }

        /// <summary>
        /// Ends the write phase; any later Add throws because the writer is null.
        /// </summary>
        public void FillingFinished()
        {
            dataWriter.Close();
            dataWriter = null;
        }

        /// <summary>
        /// Releases only the offset list; open streams are closed through CloseIo, not here.
        /// </summary>
        public void Dispose()
        {
            filePosList.Clear();
            filePosList = null;
        }
    }
}
