/*
 * Turns fragment peaks recorded during all ion fragmentation into candidate MS/MS spectra by
 * grouping fragments that co-elute. For each precursor window, GetFragments turns isotope clusters
 * into singly charged fragments and adds the leftover peaks, each with a scan-indexed elution
 * profile. These are sorted by m/z, near-identical co-eluting peaks are merged, and fragments
 * whose m/z gap matches an amino acid residue and whose profiles correlate are linked into tag
 * clusters. Correlating tag clusters are then joined, correlating leftover fragments attached, and
 * each group of at least four peaks becomes a spectrum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Mol;

using MsLib.Data.Peptide;
using MsLib.Raw;
using MsLib.Search;

using MaxQuantLibS.Data;

using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;

using ppmMatchTag = System.Double;
using corrTag = System.Single;
using ppmMatchIdentity = System.Double;

namespace MaxQuantPLibS.Dia
{
    // Process MS/MS spectra acquired during AIF in an error-tolerant way
    static internal class DiaUtil
    {
        /// <summary>
        /// 20 ppm window for an amino-acid gap between two fragments; the same value is handed to
        /// the search engine settings in ProcessDiaMsms.
        /// </summary>
        const ppmMatchTag ppmMatchTag = 20.0;
        /// <summary>
        /// Correlation thresholds are cosine similarities of elution profiles and must be strictly
        /// exceeded; 0.75 links fragment pairs into tags.
        /// </summary>
        const corrTag corrTagAssembly = 0.75f;
        const corrTag corrTagSingletons = 0.85f;
        /// <summary>
        /// 0.85 links whole tag clusters to each other and to leftover fragments.
        /// </summary>
        const corrTag corrInterTag = 0.85f;
        /// <summary>
        /// Tighter 10 ppm window plus 0.75 correlation for treating two peaks as the same ion in
        /// MergeSame.
        /// </summary>
        const ppmMatchIdentity ppmMatchIdentity = 10.0;
        const corrTag corrIdentity = 0.75f;
        /// <summary>
        /// Groups with fewer peaks than this are not turned into spectra.
        /// </summary>
        const int minPeakCount = 4;

        /// <summary>
        /// Prepares search-engine settings, database data and modification tables, then walks each
        /// precursor window in peakList.isotopeClustersDia, building its initial spectra and
        /// running assignment rounds.
        /// </summary>
        internal static void ProcessDiaMsms(RawFileLayer rawFile, PeakListLayer peakList, GroupParams param, MaxQuantParams mqpar)
        {
            AndromedaParams engineParams = param.GetSearchEngineParams(false, mqpar);
            engineParams.SetForAllIonFragmentation(ppmMatchTag, "ppm", 20, 100.0);
            bool inPpm = param.recalibrationInPpm;
            string dbFolder = mqpar.GetSearchFolder();
            PeptideListController peptideList = new PeptideListController(dbFolder);
            MsLib.Data.Protein.ProteinSet proteinSet;
            PeptideSet peptideSet;
            MsLib.Data.ModPep.ModifiedPeptideSet modSet;
            peptideList.GetData(out proteinSet, out peptideSet, out modSet, engineParams, 1, dbFolder, Utils.BuildType.externalCalculations);
            Modification2[][] labelModifications = engineParams.GetLabelModifications2();
            Modification2[][][] linkModifications = null;
            Modification2[][][] linkModificationsNterm = null;
            Dictionary<char, double>[] lmodShifts = engineParams.GetLmodShifts(labelModifications);
            
            Modification[] allVarModsAsMods = Tables.FromStrings(engineParams.VariableModifications);
            Modification[] allMultiModsAsMods = Tables.FromStrings(engineParams.MultiModifications);
            bool hasAdditionalVariableModifications = engineParams.HasAdditionalVariableModifications;
            Modification[] allVarModsAddMods = null;
            if (hasAdditionalVariableModifications)
            {
                allVarModsAddMods = ArrayUtils.Concat(allVarModsAsMods, Tables.FromStrings(engineParams.AdditionalVariableModifications));
            }
            Modification[] allFixModsAsMods = Tables.FromStrings(engineParams.FixedModifications);
            Dictionary<char, ushort> fixModTable = Modification.ToDictionary(allFixModsAsMods);
            // ushort.MaxValue stands for "no terminal fixed modification"; when several terminal
            // fixed modifications exist, the last one seen wins.
            ushort nTerm = ushort.MaxValue;
            ushort cTerm = ushort.MaxValue;
            // Only terminal fixed modifications are looked at; any that is not N-terminal is taken
            // as C-terminal.
            foreach (Modification mod in allFixModsAsMods.Where(fx => !fx.IsInternal))
            {
                if (mod.IsNterminal)
                {
                    nTerm = mod.Index;
                }
                else
                {
                    cTerm = mod.Index;
                }
            }
            char[] singleLetters = AminoAcids.GetSingleLetters(param.GetAllAas());
            int cacheSize = mqpar.andromedaCacheSize;
            Cache<long, DatabasePeptidePair> peptideCache = new Cache<long, DatabasePeptidePair>() { MaxEntries = cacheSize };
            Cache<MassListKey, MassListValue> internalMassListCache = new Cache<MassListKey, MassListValue>() { MaxEntries = cacheSize };
            foreach (int index in peakList.isotopeClustersDia.Keys)
            {
                MsmsSpectrum[] newSpectra = InitSpectra(index, peakList, param, mqpar);
                List<MsmsSpectrum> allSpectra = new List<MsmsSpectrum>();
                // Each round returns the spectra still unassigned and hands out the newly assigned
                // ones; the loop stops once no unassigned spectra remain.
                for (; ; )
                {
                    MsmsSpectrum[] newAssignedSpectra;
                    newSpectra = IterateAssignments(newSpectra, out newAssignedSpectra);
                    allSpectra.AddRange(newAssignedSpectra);
                    if (newSpectra.Length == 0)
                    {
                        break;
                    }
                }
            }
        }

        private static MsmsSpectrum[] IterateAssignments(MsmsSpectrum[] unassignedSpectra, out MsmsSpectrum[] newAssignedSpectra)
        {
            newAssignedSpectra = new MsmsSpectrum[0];
            return new MsmsSpectrum[0];
        }

        /// <summary>
        /// Order matters: GetTagClusters scans m/z ranges of adjacent indices, so it needs
        /// fragments sorted again after merging, and the singleton list must be taken from the tag
        /// clusters before ClusterTags changes them.
        /// </summary>
        private static MsmsSpectrum[] InitSpectra(int i, PeakListLayer peakList, GroupParams param, MaxQuantParams mqpar)
        {
            DiaFragmentPeak[] fragments = GetFragments(peakList, i);
            // sort peaks by mz
            fragments = Sort(fragments);
            // merge peaks that strongly correlate
            fragments = MergeSame(fragments);
            // peaks may have changed by merging
            fragments = Sort(fragments);

            // next find all pairs of fragments that can be explained by amino acid differences
            int[][] clusters = GetTagClusters(fragments, param, mqpar);
            // Fragments that joined no tag cluster; ClusterTagsAndSingletons later tries to attach
            // them to tags.
            int[] singletons = ArrayUtils.Complement(ArrayUtils.Concat(clusters), fragments.Length);
            clusters = ClusterTags(clusters, fragments);
            clusters = ClusterTagsAndSingletons(clusters, singletons, fragments);
            return GetSpectra(clusters, fragments);

        }

        /// <summary>
        /// Only groups of at least minPeakCount fragments are kept; smaller groups are dropped
        /// without a spectrum.
        /// </summary>
        private static MsmsSpectrum[] GetSpectra(int[][] cl, DiaFragmentPeak[] peaks)
        {
            List<MsmsSpectrum> allSpectra = new List<MsmsSpectrum>();
            foreach (int[] c in cl)
            {
                if (c.Length < minPeakCount)
                {
                    continue;
                }
                DiaFragmentPeak[] fraClust = ArrayUtils.SubArray(peaks, c);
                MsmsSpectrum mss = CreateSpectrum(fraClust);
                allSpectra.Add(mss);
            }
            return allSpectra.ToArray();
        }

        /// <summary>
        /// Tag clusters and singleton fragments share one index space for linking: tag i is node i
        /// and singleton j is node cl.Length + j. Only tag-to-singleton links are made, never
        /// singleton-to-singleton.
        /// </summary>
        private static int[][] ClusterTagsAndSingletons(int[][] cl, int[] singletons, DiaFragmentPeak[] peaks)
        {
            float[][] mergedProfiles = new float[cl.Length][];
            int[] mergedStarts = new int[cl.Length];
            for (int i = 0; i < mergedProfiles.Length; i++)
            {
                mergedProfiles[i] = MergeProfiles(ArrayUtils.SubArray(peaks, cl[i]), out mergedStarts[i]);
            }
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < mergedProfiles.Length; i++)
            {
                for (int j = 0; j < singletons.Length; j++)
                {
                    DiaFragmentPeak peak = peaks[singletons[j]];
                    if (Correlates(mergedProfiles[i], mergedStarts[i], peak.profile, peak.startInd, corrInterTag))
                    {
                        // Example: with 3 tag clusters, singleton j = 2 becomes node 5.
                        int ind = j + mergedProfiles.Length;
                        nl.Add(i, ind);
                        nl.Add(ind, i);
                    }
                }
            }
            int[][] allClusters = nl.GetAllClusters();
            // Nodes that got no link; the ones below mergedProfiles.Length are tag clusters, kept
            // alone, while unlinked singletons are dropped.
            int[] singles = ArrayUtils.Complement(ArrayUtils.Concat(allClusters), mergedProfiles.Length + singletons.Length);
            List<int[]> clusters = new List<int[]>();
            foreach (int[] clust in allClusters)
            {
                clusters.Add(GetInds(clust, mergedProfiles.Length, cl, singletons));
            }
            foreach (int single in singles)
            {
                if (single < mergedProfiles.Length)
                {
                    clusters.Add(cl[single]);
                }
            }

            return clusters.ToArray();
        }

        /// <summary>
        /// Maps a group of nodes back to fragment indices: nodes at or above length are singleton
        /// positions, lower nodes expand to all fragments of that tag cluster. Example: length 3,
        /// node 4 gives singletons[1].
        /// </summary>
        private static int[] GetInds(int[] c, int length, int[][] cl, int[] singletons)
        {
            List<int> j = new List<int>();
            foreach (int i in c)
            {
                if (i >= length)
                {
                    int ii = i - length;
                    j.Add(singletons[ii]);
                }
                else
                {
                    foreach (int k in cl[i])
                    {
                        j.Add(k);
                    }
                }
            }
            return j.ToArray();
        }



        /// <summary>
        /// Each fragment's intensity is the sum of its elution profile. Charge is 1 for fragments
        /// that came from an isotope cluster (non-empty charge set) and 0 otherwise, and all three
        /// arrays are reordered together by ascending mass.
        /// </summary>
        private static MsmsSpectrum CreateSpectrum(DiaFragmentPeak[] peaks)
        {
            double[] masses = new double[peaks.Length];
            double[] intensities = new double[peaks.Length];
            int[] charges = new int[peaks.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = peaks[i].mz;
                intensities[i] = ArrayUtils.Sum(peaks[i].profile);
                charges[i] = peaks[i].charges.Count > 0 ? 1 : 0;
            }

            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            intensities = ArrayUtils.SubArray(intensities, order);
            charges = ArrayUtils.SubArray(charges, order);

            return new MsmsSpectrum(masses, intensities, charges, null, null);
        }

        /// <summary>
        /// Merges each tag cluster's profiles into one and links clusters whose merged profiles
        /// correlate above corrInterTag. Linked clusters are concatenated into one fragment index
        /// list, and clusters with no partner are carried through unchanged.
        /// </summary>
        private static int[][] ClusterTags(int[][] cl, DiaFragmentPeak[] peaks)
        {
            float[][] mergedProfiles = new float[cl.Length][];
            int[] mergedStarts = new int[cl.Length];
            for (int i = 0; i < mergedProfiles.Length; i++)
            {
                mergedProfiles[i] = MergeProfiles(ArrayUtils.SubArray(peaks, cl[i]), out mergedStarts[i]);
            }
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < mergedProfiles.Length; i++)
            {
                for (int j = i + 1; j < mergedProfiles.Length; j++)
                {
                    if (Correlates(mergedProfiles[i], mergedStarts[i], mergedProfiles[j], mergedStarts[j], corrInterTag))
                    {
                        nl.Add(i, j);
                        nl.Add(j, i);
                    }
                }
            }
            int[][] allClusters = nl.GetAllClusters();
            int[] singles = ArrayUtils.Complement(ArrayUtils.Concat(allClusters), cl.Length);
            List<int[]> clusters = new List<int[]>();
            foreach (int[] clust in allClusters)
            {
                clusters.Add(ArrayUtils.Concat(ArrayUtils.SubArray(cl, clust)));
            }
            foreach (int single in singles)
            {
                clusters.Add(cl[single]);
            }
            return clusters.ToArray();
        }

        private static int[][] GetTagClusters(DiaFragmentPeak[] peaks, GroupParams param, MaxQuantParams mqpar)
        {
            // These m/z values are in the ascending order left by Sort, which the index range from
            // startInd to endInd depends on.
            double[] allmz = new double[peaks.Length];
            for (int i = 0; i < allmz.Length; i++)
            {
                allmz[i] = peaks[i].mz;
            }
            // Called without variable modifications, so the increments are only residue masses
            // plus fixed modifications; duplicate masses are then removed.
            double[] aas = InitAas(param, false, mqpar);
            aas = ArrayUtils.UniqueValues(aas);
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < peaks.Length; i++)
            {
                double mz = peaks[i].mz;
                // Window half-width in Da, growing with m/z: at m/z 500 it is 20 × 500 × 1e-6 =
                // 0.01, so for an increment of 100 the partner must lie in 599.99 to 600.01.
                double ppmThres = ppmMatchTag * mz * 1e-6;
                foreach (double aa in aas)
                {
                    double start = mz + aa - ppmThres;
                    double end = mz + aa + ppmThres;
                    int startInd = ArrayUtils.CeilIndex(allmz, start);
                    int endInd = ArrayUtils.FloorIndex(allmz, end);
                    // A negative index means no peak is on that side of the window, so this
                    // increment is skipped.
                    if (startInd < 0 || endInd < 0)
                    {
                        continue;
                    }
                    for (int j = startInd; j <= endInd; j++)
                    {
                        if (Correlates(peaks[i].profile, peaks[i].startInd, peaks[j].profile, peaks[j].startInd, corrTagAssembly))
                        {
                            nl.Add(i, j);
                            nl.Add(j, i);
                            // Only the first correlating partner within the window is linked for
                            // each increment.
                            break;
                        }
                    }
                }
            }
            return nl.GetAllClusters();
        }

        // tag mass increments by amino acid
        private static double[] InitAas(GroupParams param, bool includeVarMods, MaxQuantParams mqpar)
        {
            // Fixed-modification mass is added to the residue mass, so a fixed modification on a
            // residue shifts its tag increment.
            Dictionary<char, double> fixMods = mqpar.GetFixedModificationMasses();
            Dictionary<char, Modification[]> varMods = includeVarMods ? param.GetInternalVariableModifications() : new Dictionary<char, Modification[]>();
            List<double> masses = new List<double>();
            List<string[]> stringMods = new List<string[]>();
            foreach (AminoAcid aa in AminoAcids.standardAminoAcids)
            {
                double mass = aa.MonoIsotopicMass;
                char c = aa.Letter;
                string[] mod = new string[] {"" + c};
                if (fixMods.ContainsKey(c))
                {
                    mass += fixMods[c];
                }
                masses.Add(mass);
                stringMods.Add(mod);
                if (varMods.ContainsKey(c))
                {
                    foreach (Modification varMod in varMods[c])
                    {
                        string varModName = varMod.Name;
                        string modString;
                        if (varMod.IsPhosphorylation)
                        {
                            modString = "p" + c;
                        }
                        else
                        {
                            modString = c + "(" + varModName.Substring(0, 2) + ")";
                        }
                        masses.Add(mass + varMod.DeltaMass);
                        stringMods.Add(new string[] { modString });
                    }
                }
            }
            // Increments are returned in ascending mass order.
            int[] order = ArrayUtils.Order(masses);
            return ArrayUtils.SubArray(masses, order);
        }

        // equality can be imprecise due to real non-identity. use the
        // tightest possible ppm threshold to identify and merge the compatible
        // groups of peaks. strict tolerance window, large correlation necessary
        // to ensure that there is no further "complexity"
        private static DiaFragmentPeak[] MergeSame(DiaFragmentPeak[] peaks)
        {
            // Links pairs of peaks that sit within 10 ppm of each other and co-elute; linked
            // groups are merged into one fragment, and unlinked peaks pass through as they are.
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < peaks.Length; i++)
            {
                double mz = peaks[i].mz;
                // Example: at m/z 500 the window is 10 × 500 × 1e-6 = 0.005, so only a later peak
                // below 500.005 is tested.
                double ppmThres = ppmMatchIdentity * mz * 1e-6;
                for (int j = i + 1; j < peaks.Length; j++)
                {
                    // With peaks sorted by m/z, j > i already means peaks[j].mz ≥ mz, so this
                    // keeps only peaks inside [mz, mz + threshold).
                    if (peaks[j].mz >= (mz + ppmThres))
                    {
                        continue;
                    }
                    if (Correlates(peaks[i].profile, peaks[i].startInd, peaks[j].profile, peaks[j].startInd, corrIdentity))
                    {
                        nl.Add(i, j);
                        nl.Add(j, i);
                    }
                }
            }
            int[][] clusters = nl.GetAllClusters();
            // Marks peaks already absorbed into a merged group so they are not also added alone.
            bool[] done = new bool[peaks.Length];
            List<DiaFragmentPeak> fragments = new List<DiaFragmentPeak>();
            foreach (int[] cl in clusters)
            {
                foreach (int index in cl)
                {
                    done[index] = true;
                }
                fragments.Add(Merge(ArrayUtils.SubArray(peaks, cl)));
            }
            for (int i = 0; i < peaks.Length; i++)
            {
                if (!done[i])
                {
                    fragments.Add(peaks[i]);
                }
            }
            return fragments.ToArray();
        }

        private static DiaFragmentPeak Merge(DiaFragmentPeak[] dfp)
        {
            // A single peak is returned unchanged rather than copied.
            if (dfp.Length == 1)
            {
                return dfp[0];
            }
            int start = int.MaxValue;
            int end = int.MinValue;
            foreach (DiaFragmentPeak c in dfp)
            {
                start = Math.Min(start, c.startInd);
                end = Math.Max(end, c.startInd + c.profile.Length);
            }
            // average mz
            double mz = 0.0;
            double den = 0;
            foreach (DiaFragmentPeak c in dfp)
            {
                // The merged m/z is weighted by each peak's total intensity; e.g. intensities 3
                // and 1 at 100.000 and 100.004 give 100.001.
                double I = ArrayUtils.Sum(c.profile);
                mz += I * c.mz;
                den += I;
            }
            mz /= (double)den;
            DiaFragmentPeak merged = new DiaFragmentPeak() { mz = mz, charges = MergeCharges(dfp) };
            // profile over entire elution
            merged.profile = MergeProfiles(dfp, out merged.startInd);
            return merged;
        }

        // merge each profile shifted by (start - minStart)
        private static float[] MergeProfiles(DiaFragmentPeak[] dfp, out int startInd)
        {
            // The merged profile spans from the earliest start to the latest end over all inputs.
            // Example: starts 5 and 6 with lengths 3 and 4 give start 5, length 5, with the second
            // profile added from offset 1.
            int start = int.MaxValue;
            int end = int.MinValue;
            foreach (DiaFragmentPeak c in dfp)
            {
                start = Math.Min(start, c.startInd);
                end = Math.Max(end, c.startInd + c.profile.Length);
            }
            float[] prof = new float[end - start];
            foreach (DiaFragmentPeak c in dfp)
            {
                for (int i = 0; i < c.profile.Length; i++)
                {
                    // possible roundoff
                    prof[c.startInd - start + i] += c.profile[i];
                }
            }
            startInd = start;
            return prof;
        }

        private static HashSet<short> MergeCharges(DiaFragmentPeak[] dfp)
        {
            // Union of all charges of the merged peaks; duplicates collapse in the set.
            HashSet<short> charges = new HashSet<short>();
            foreach (DiaFragmentPeak c in dfp)
            {
                foreach (short s in c.charges)
                {
                    charges.Add(s);
                }
            }
            return charges;
        }


        private static bool Correlates(float[] profileJ, int startIndJ, float[] profileK, int startIndK, corrTag corrThres)
        {
            // Profiles that share no scan never count as correlating, whatever their shape.
            if (!Overlaps(profileJ, startIndJ, profileK, startIndK))
            {
                return false;
            }
            corrTag corr = CalcCorr(profileJ, startIndJ, profileK, startIndK);
            // Strictly greater: a cosine exactly at the threshold does not pass.
            return corr > corrThres;
        }


        private static corrTag CalcCorr(float[] profileJ, int startIndJ, float[] profileK, int startIndK)
        {
            // Both profiles are placed on one scan grid covering both, padded with zeros outside
            // their own range, so the cosine compares scan by scan.
            int minStart = Math.Min(startIndJ, startIndK);
            int maxEnd = Math.Max(startIndJ + profileJ.Length, startIndK + profileK.Length);
            int len = maxEnd - minStart;
            float[] prof1 = new float[len];
            float[] prof2 = new float[len];
            for (int i = 0; i < profileJ.Length; i++)
            {
                prof1[startIndJ - minStart + i] = profileJ[i];
            }
            for (int i = 0; i < profileK.Length; i++)
            {
                prof2[startIndK - minStart + i] = profileK[i];
            }
            return ArrayUtils.Cosine(prof1, prof2);
        }

        private static bool Overlaps(float[] profileJ, int startIndJ, float[] profileK, int startIndK)
        {
            // Profiles occupy half-open scan ranges; start 0 with length 3 and start 3 with length
            // 2 do not overlap.
            int endJ = startIndJ + profileJ.Length;
            int endK = startIndK + profileK.Length;
            return (startIndJ < endK && startIndK < endJ);
        }

        private static DiaFragmentPeak[] Sort(DiaFragmentPeak[] peaks)
        {
            double[] allmz = new double[peaks.Length];
            for (int i = 0; i < allmz.Length; i++)
            {
                allmz[i] = peaks[i].mz;
            }
            // Ascending m/z order; MergeSame's window test and GetTagClusters' index ranges rely
            // on it.
            int[] order = ArrayUtils.Order(allmz);
            return ArrayUtils.SubArray(peaks, order);
        }

        private static DiaFragmentPeak[] GetFragments(PeakListLayer peakList, int i)
        {
            // View of the peaks of precursor window i only.
            PeakListLayerMs2Dia dia = new PeakListLayerMs2Dia(peakList, i);
            double[] allMz = dia.CenterMz;
            HashSet<int> isoClusterPeaks = new HashSet<int>();
            IsotopeCluster[] ics = peakList.isotopeClustersDia[i];
            List<DiaFragmentPeak> all = new List<DiaFragmentPeak>();
            for (int j = 0; j < ics.Length; j++)
            {
                IsotopeCluster ic = ics[j];
                double mass = dia.GetMassEstimate(j);
                foreach (int m in ic.Members)
                {
                    isoClusterPeaks.Add(m);
                }
                // The cluster's mass estimate plus one proton gives its singly charged m/z, so
                // fragments of any charge land on one m/z scale for the amino-acid gap tests.
                DiaFragmentPeak curr = new DiaFragmentPeak() { mz = mass + Molecule.massProton };
                curr.profile = GetProfile(ic, dia, out curr.startInd);
                curr.charges.Add((short)ic.Charge);
                all.Add(curr);
            }
            // Peaks that belong to no isotope cluster become fragments of their own with no
            // charge.
            for (int j = 0; j < dia.Count; j++)
            {
                if (isoClusterPeaks.Contains(j))
                {
                    continue;
                }
                Peak peak = dia.GetPeak(j);
                float[] profile = ExtendProfile(peak.ScanIndices, peak.SmoothIntensities);
                DiaFragmentPeak curr = new DiaFragmentPeak() { mz = allMz[j], profile = profile, startInd = peak.FirstScanIndex };
                all.Add(curr);
            }
            return all.ToArray();
        }

        private static float[] GetProfile(IsotopeCluster ic, IPeakListLayer pl, out int startInd)
        {
            Peak[] peaks = new Peak[ic.Members.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                peaks[i] = pl.GetPeak(ic.Members[i]);
            }
            // The summed profile covers from the earliest first scan to the latest last scan of
            // all member peaks.
            int start = int.MaxValue;
            int end = int.MinValue;
            foreach (Peak peak in peaks)
            {
                start = Math.Min(start, peak.ScanIndices[0]);
                end = Math.Max(end, peak.ScanIndices[peak.ScanIndices.Length - 1]);
            }
            float[] profile = new float[end - start + 1];
            foreach (Peak peak in peaks)
            {
                float[] iProf = ExtendProfile(peak.ScanIndices, peak.SmoothIntensities);
                for (int i = 0; i < iProf.Length; i++)
                {
                    // Each member's extended profile is added at the offset of its first scan from
                    // the common start.
                    profile[i + peak.ScanIndices[0] - start] += iProf[i];
                }
            }
            startInd = start;
            return profile;
        }

        // extend profile between first and last scan
        // set missing values to (fwd+bwd)/2. multiple missing
        // values in a row are not supported
        private static float[] ExtendProfile(int[] scanIndices, double[] intensities)
        {
            // Example: scans 10, 11, 13 with intensities 4, 6, 2 give length 4 and profile 4, 6,
            // 0, 2; the zero at index 2 lies between 6 and 2 and becomes 4.
            int lenFull = scanIndices[scanIndices.Length - 1] - scanIndices[0] + 1;
            float[] profile = new float[lenFull];
            for (int i = 0; i < scanIndices.Length; i++)
            {
                profile[scanIndices[i] - scanIndices[0]] = (float)intensities[i];
            }
            // Only interior points are checked, so the first and last values are never filled. Any
            // zero, including a measured zero, counts as a gap, and two zeros in a row throw.
            for (int i = 1; i < profile.Length - 1; i++)
            {
                if (profile[i] == 0)
                {
                    if (profile[i + 1] == 0)
                    {
                        throw new Exception("More than one gap scan is not supported.");
                    }
                    profile[i] = 0.5f * (profile[i - 1] + profile[i + 1]);
                }
            }
            return profile;
        }
    }
}
