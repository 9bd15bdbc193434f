/*
 * Computes per-channel NeuCode intensities for each multiplet that has a peptide identification
 * and writes them to the run's NeuCode quantification file. Quantify loads the group parameters,
 * returns early for runs that are not NeuCode, and reads a ppm calibration offset. For every
 * identified multiplet with at least one lysine, it builds intensity profiles per isotope and
 * label, reduces each profile to one number, selects the isotopes to keep and sums them per
 * channel. Channel m/z values come from the label delta masses scaled by lysine count and charge,
 * and high-resolution peaks are assigned to the nearest channel after calibration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;
using BaseLibS.Data;
using BaseLibS.Mol;
using MsLib.Raw;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Data.Plist;
using MsLib.Search;
using MsLib.Util;
using RunTypes = MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Neucode {
    public static partial class NeucodeQuant {
       
        public static void Quantify(string mqparFile, int fileIndex) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            if (!param.lcmsRunType.Equals(RunTypes.LcmsRunTypes.neuCode)) return;

            var maxPpm = param.neucodeMaxPpm;
            var runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var pl = runLayer.PeakListLayer;
            var clusters = pl.NeucodeClusters;
            var dm = GetDm(param);
            var neucodeQuantResult = new NeucodeQuantResult(runLayer.BasePath + Suffix.neuQuant);

            // The first line of the recalibration file is parsed as a single ppm offset, which is
            // subtracted from the mass deviations below.
            var cfile = runLayer.BasePath + ".neucode.recal.txt";
            var recalReader = new StreamReader(cfile);
            var ppmCal = Parser.Double(recalReader.ReadLine());
            recalReader.Close();

            for (var mi = 0; mi < pl.MultipletCount; mi++) {
                object fixedMods;
                int scanNumber;
                var pepHits = runLayer.GetBestHitForMultiplet(mi, out fixedMods, out scanNumber);
                if (pepHits == null) continue;
                // Only the top-ranked hit is used, and its sequence sets the lysine count that
                // scales the label mass shifts.
                var hit = pepHits[0];
                // With no lysine, the shifts in Scale are all zero, so every channel would share
                // one m/z and the channels could not be told apart.
                var lysCount = CountLys(hit.Peptide1.Sequence);
                if (lysCount == 0) continue;// something is _really_ wrong
 
                var fixedModifications = GetFixedModifications(fixedMods);
                var peptideMolecule = hit.CalcComposition(fixedModifications);
                var m1 = peptideMolecule.MonoIsotopicMass;
                var multiplet = pl.GetMultiplet(mi);
                var charge = pl.GetMultipletCharge(mi);
                
                double[,][][] profiles, massDevs;
                profiles = CalcProfiles(multiplet, pl, dm, m1, charge, clusters, out massDevs, maxPpm, lysCount, ppmCal);
                var intensities = CalcIntensities(profiles, dm, param.neucodeIntensityMode);
                neucodeQuantResult.Add(mi, intensities);
            }
            neucodeQuantResult.Write();
        }
        
        public static int CountLys(string sequence) {
            var ans = 0;
            foreach (var c in sequence) {
                if (c == 'K') ans++;
            }
            return ans;
        }

        /// <summary>
        /// Returns, for each label group, the delta mass of each label in it, looked up by name.
        /// Groups may hold different numbers of labels, so the result is jagged and later loops
        /// bound each group by dm[j].Length.
        /// </summary>
        public static double[][] GetDm(GroupParams param) {
            var labels = param.GetNeucodeLabels();
            var ans = new double[labels.Length][];
            for (var i = 0; i < ans.Length; i++) {
                ans[i] = new double[labels[i].Length];
                for (var j = 0; j < ans[i].Length; j++) ans[i][j] = Tables.Modifications[labels[i][j]].DeltaMass;
            }
            return ans;
        }

        /// <summary>
        /// Accepts fixed modifications either as table indices (ushort[]) or as names (string[]);
        /// names not found in the modification table are dropped.
        /// </summary>
        public static Modification[] GetFixedModifications(object fixedMods) {
            if (fixedMods is ushort[]) return Tables.FromIndices((ushort[]) fixedMods);
            var lst = new List<Modification>();
            foreach (var s in fixedMods as string[]) {
                if (Tables.Modifications.ContainsKey(s)) lst.Add(Tables.Modifications[s]);
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Reduces each profile to one number, keeps only the selected isotopes and sums them per
        /// channel. Channels are flattened group after group, so the result holds one value per
        /// label across all groups, in dm order.
        /// </summary>
        private static double[] CalcIntensities(double[,][][] profiles, double[][] dm, NeucodeIntensityMode mode) {
            var sums = SumProfiles(profiles, mode);
            var all = CalcIntensities(sums, dm, mode);
            var ans = new double[all.Length];
            for (var i = 0; i < ans.Length; i++) ans[i] = ArrayUtils.Sum(all[i]);
            return ans;
        }
        /// <summary>
        /// Builds ans[group][label][k] from the sum of the k-th selected isotope, and null entries
        /// leave 0. The group count comes from the second dimension of sums, and each group's label
        /// count comes from dm.
        /// </summary>
        private static double[][] CalcIntensities(double[,][] sums, double[][] dm, NeucodeIntensityMode mode) {
            var indices = GetValidIsotopes(sums, dm, mode);
            var ans = new double[sums.GetLength(1)][][];
            for (var i = 0; i < ans.Length; i++) {
                ans[i] = new double[dm[i].Length][];
                for (var j = 0; j < ans[i].Length; j++) ans[i][j] = new double[indices.Length];
            }
            for (var j = 0; j < ans.Length; j++) {
                for (var l = 0; l < ans[j].Length; l++) {
                    for (var k = 0; k < indices.Length; k++) {
                        var idx = indices[k];
                        if (sums[idx, j] == null) continue;
                        ans[j][l][k] = sums[idx, j][l];
                    }
                }
            }
            return ans.Concat();
        }

        /// <summary>
        /// MaximumLikelihood keeps one best isotope; every other mode keeps the isotopes that pass
        /// the per-channel consistency check.
        /// </summary>
        private static int[] GetValidIsotopes(double[,][] sums, double[][] dm, NeucodeIntensityMode mode) {
            return mode == NeucodeIntensityMode.MaximumLikelihood ? GetValidIsotopesMax(sums) : GetValidIsotopes(sums, dm);
        }
        /// <summary>
        /// Chooses the single isotope with the most positive channel sums; when several tie, the
        /// tied isotope with the largest intensity total is chosen.
        /// </summary>
        private static int[] GetValidIsotopesMax(double[,][] sums) {
            var large = new int[sums.GetLength(0)];
            var sm = new double[sums.GetLength(0)];
            for (var j = 0; j < large.Length; j++) {
                for (var l = 0; l < sums.GetLength(1); l++) {
                    if (sums[j, l] == null) continue;
                    foreach (var z in sums[j, l]) {
                        if (!(z > 0)) continue;
                        large[j]++;
                        sm[j] += z;
                    }
                }
            }
            // For example, positive counts [3, 3, 1] with totals [10, 12, 5] tie isotopes 0 and 1,
            // and the larger total picks isotope 1.
            var indices = large.MaxInds();
            if (indices.Length == 1) return new[] {indices[0]};
            return new[] { indices[sm.SubArray(indices).MaxInd()] };
        }
        /// <summary>
        /// An isotope is dropped if some channel shows positive signal at other isotopes but not at
        /// it; channels that are positive at no isotope or at every isotope are ignored. For
        /// example, with three isotopes, a channel positive only at 0 and 1 drops isotope 2,
        /// leaving {0, 1}. A null entry counts as not positive.
        /// </summary>
        private static int[] GetValidIsotopes(double[,][] sums, double[][] dm) {
            var valid = new HashSet<int>();
            for (var j = 0; j < sums.GetLength(1); j++) {
                for (var l = 0; l < dm[j].Length; l++) {
                    var ok = new List<int>();
                    for (var i = 0; i < sums.GetLength(0); i++) {
                        if (sums[i, j] == null) continue;
                        if (!(sums[i, j][l] > 0)) continue;
                        ok.Add(i);
                    }
                    if (ok.Count <= 0 || ok.Count >= sums.GetLength(0)) continue;
                    foreach (var y in ArrayUtils.Complement(ok, sums.GetLength(0))) valid.Add(y);
                }
            }
            return ArrayUtils.Complement(valid, sums.GetLength(0));
        }
        /// <summary>
        /// Collapses each label profile to one number with SumProfile, keeping the [isotope, group]
        /// layout; null entries stay null.
        /// </summary>
        private static double[,][] SumProfiles(double[,][][] profiles, NeucodeIntensityMode mode) {
            var ans = new double[profiles.GetLength(0), profiles.GetLength(1)][];
            for (var i = 0; i < profiles.GetLength(0); i++) {
                for (var j = 0; j < profiles.GetLength(1); j++) {
                    if (profiles[i, j] == null) continue;
                    ans[i, j] = new double[profiles[i, j].Length];
                    for (var l = 0; l < ans[i, j].Length; l++) {
                        ans[i, j][l] = SumProfile(profiles[i, j][l], mode);
                    }
                }
            }
            return ans;

        }
        /// <summary>
        /// TotalSum adds the intensity of every scan; every other mode, MaximumLikelihood included,
        /// uses the maximum value.
        /// </summary>
        private static double SumProfile(double[] p, NeucodeIntensityMode mode) {
            switch (mode) {
                case NeucodeIntensityMode.TotalSum:
                    return p.Sum();
                default:
                    return p.Max();
            }
        }

        /// <summary>
        /// Returns one past the highest isotope position reached by any isotope cluster of the
        /// multiplet, counting from the pattern start; for example, a cluster starting at isotope 1
        /// with 4 members gives 5.
        /// </summary>
        private static int GetMaxIso(Multiplet multiplet, PeakListLayer peakList) {
            var maxIso = 0;
            foreach (var msi in multiplet.IsotopeClusterIndices) {
                var isotopeCluster = peakList.GetIsotopeCluster(msi);
                var lastMember = isotopeCluster.Members.Length+isotopeCluster.IsotopePatternStart;
                maxIso = Math.Max(lastMember, maxIso);
            }
            return maxIso;
        }

        /// <summary>
        /// Builds, for one isotope member of a cluster, an intensity profile per label on a shared
        /// scan range. Channel m/z values are shifted by the average isotope mass difference, and
        /// each high-resolution peak linked to this member is assigned to its nearest channel. The
        /// profiles span from the earliest first scan to the latest last scan of all assigned
        /// peaks, so all labels align index by index, and minInd gives the scan of position 0.
        /// </summary>
        private static double[][] GetProfiles(double baseMass, int isotopeMemberIndex, IsotopeCluster ic, double[] dmx, int charge, 
                                              int[][] neucodeClusterInds, PeakListLayer peakList, out int minInd, out double[][] massDevs, double maxPpm, int kcount, double ppmCal) {
            var isotopeMassDiff = MolUtil.GetAverageDifferenceToMonoisotope(baseMass, isotopeMemberIndex + ic.IsotopePatternStart);
            var dm1 = Scale(dmx, baseMass + isotopeMassDiff, charge, kcount);
            var icMember = ic.Members[isotopeMemberIndex];
            var inds = neucodeClusterInds[icMember];
            var cache = new Dictionary<int, List<Peak>>();
            foreach (var idx in inds) {
                var peak = peakList.GetPeakNeucode(idx);
                var k = GetIndex(peak, dm1, ppmCal);
                if (k < 0) continue;
                if (!cache.ContainsKey(k)) cache.Add(k, new List<Peak>());
                cache[k].Add(peak);
            }
            GetMinMax(cache, out minInd, out var maxInd);
            var ans = new double[dm1.Length][];
            massDevs = new double[dm1.Length][];
            for (var i = 0; i < ans.Length; i++) ans[i] = FillProfile(minInd, maxInd, cache.ContainsKey(i) ? cache[i] : new List<Peak>(), out massDevs[i], dm1[i], maxPpm, ppmCal);
           

            return ans;
        }
        /// <summary>
        /// Places each peak's intensities at scan index minus minInd. The deviation is stored for
        /// every point, but the intensity only when the calibrated deviation is below maxPpm. Scans
        /// without a peak keep intensity 0 and deviation NaN. For example, centroid 500.0025
        /// against dm1 500.0 gives about 5.0 ppm, which becomes 4.0 after ppmCal 1 and is kept for
        /// maxPpm 10. A later peak covering the same scan overwrites an earlier one.
        /// </summary>
        private static double[] FillProfile(int minInd, int maxInd, List<Peak> p, out double[] massDevs, double dm1, double maxPpm, double ppmCal) {
            var ans = new double[maxInd-minInd+1];
            massDevs = new double[maxInd - minInd + 1];
            for (int i = 0; i < massDevs.Length; i++) {
                massDevs[i] = Double.NaN;
            }
            foreach (var peak in p) {
                for (var i = 0; i < peak.ScanIndices.Length; i++) {
                    var massDiff = (peak.MzCentroid[i] - dm1) / peak.MzCentroid[i] * 1e6;
                    massDevs[peak.ScanIndices[i] - minInd] = massDiff-ppmCal;
                    if (Math.Abs(massDiff-ppmCal) >= maxPpm) continue;
                    ans[peak.ScanIndices[i] - minInd] = peak.OrigIntensityProfile[i];
                }
            }
            return ans;
        }
        /// <summary>
        /// Gives the scan range covered by all peaks in the map; with no peaks, the results stay at
        /// int.MaxValue and int.MinValue.
        /// </summary>
        private static void GetMinMax(Dictionary<int, List<Peak>> map, out int minInd, out int maxInd) {
            minInd = int.MaxValue;
            maxInd = int.MinValue;
            foreach (var peaks in map.Values) {
                foreach (var p in peaks) {
                    minInd = Math.Min(minInd, p.FirstScanIndex);
                    maxInd = Math.Max(maxInd, p.LastScanIndex);
                }
            }
        }

        /// <summary>
        /// Corrects the centroid by the calibration offset, taken as ppm of MzMinMin, then picks
        /// the nearest channel m/z. For example, ppmCal 2 and MzMinMin 500 shift the centroid down
        /// by 0.001.
        /// </summary>
        private static int GetIndex(Peak peak, double[] dm1, double ppmCal) {
            var m = peak.MzCentroidAvg - ppmCal / 1e6 * peak.MzMinMin;
            return ArrayUtils.ClosestIndex(dm1, m);
        }
        /// <summary>
        /// Returns the first channel whose m/z lies strictly inside the peak's calibrated m/z span,
        /// or -1 when none does.
        /// </summary>
        private static int GetIndexOld(Peak peak, double[] dm1, double ppmCal) {
            var m = peak.MzMinMin - ppmCal / 1e6 * peak.MzMinMin;
            var mx = peak.MzMaxMax - ppmCal / 1e6 * peak.MzMinMin;
            for (var i = 0; i < dm1.Length; i++) {
                if (dm1[i] > m && dm1[i] < mx) return i;
            }
            return -1;
        }
        /// <summary>
        /// Each channel's m/z is (label delta × lysine count + neutral mass) / charge + proton
        /// mass. For example, delta 0.01, two lysines, mass 1000 and charge 2 give 500.01 plus
        /// about 1.00728, which is about 501.0173.
        /// </summary>
        public static double[] Scale(double[] dm, double m1, int charge, int kcount) {
            var ans = new double[dm.Length];
            for (var i = 0; i < ans.Length; i++) ans[i] = (dm[i] * kcount + m1) / charge + Molecule.massProton;
            return ans;
        }
    }
}
