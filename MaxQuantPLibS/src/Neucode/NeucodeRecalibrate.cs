/*
 * Measures how far observed centroid m/z values sit from the positions expected for identified
 * peptides, for a file whose group has the neuCode run type. Recalibrate takes each multiplet
 * whose best hit has a nonzero CountLys, computes that peptide's monoisotopic mass, and passes it
 * through CalcProfiles and GetProfiles to FillProfile. These helpers keep no state of their own.
 * They append to three parallel lists owned by Recalibrate (ppm, m/z, scan index), adding to all
 * three together so the lists stay the same length. The mode of the ppm list and the full list are
 * then written to two text files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Neucode
{
    public static class NeucodeRecalibrate
    {
        public static void Recalibrate(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams groupPars = mqpar.GetGroupParamsForFile(fileIndex);
            // Files of any other run type are left untouched and no files are written.
            if (!groupPars.lcmsRunType.Equals(LcmsRunTypes.neuCode)) return;
            RunLayer runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            PeakListLayer spectra = runLayer.PeakListLayer;
            int[][] clInds = spectra.NeucodeClusters;
            double[][] dm = NeucodeQuant.GetDm(groupPars);
            var ppms = new List<double>();
            var mzs = new List<double>();
            var scanInds = new List<int>();
            for (int i = 0; i < spectra.MultipletCount; i++)
            {
                // Only the first returned hit is used; the reversed flag selects which fixed
                // modifications build the composition.
                AndromedaPeptide[] hits = runLayer.GetBestHitForMultiplet(i, out var reversed, out int _);
                if (hits == null) continue;
                AndromedaPeptide match = hits[0];
                int kcount = NeucodeQuant.CountLys(match.Peptide1.Sequence);
                // Peptides for which CountLys is zero are skipped, since kcount feeds the scaling
                // of the expected positions.
                if (kcount == 0) continue;
                Modification[] fixedMods = NeucodeQuant.GetFixedModifications(reversed);
                Molecule seq = match.CalcComposition(fixedMods);
                double m1 = seq.MonoIsotopicMass;
                Multiplet ms = spectra.GetMultiplet(i);
                int charge = spectra.GetMultipletCharge(i);
                CalcProfiles(ms, spectra, dm, m1, charge, clInds, kcount, ppms, mzs, scanInds);
            }

            string fileName = runLayer.BasePath + ".neucode.recal.txt";
            var sw = new StreamWriter(fileName);
            // The most frequent accepted ppm deviation is taken as the file's single offset, and
            // the first file holds only this number.
            double m = ArrayUtils.MostFrequentValue(ppms);
            sw.WriteLine(m);
            sw.Close();

            // The second file lists every accepted measurement as a tab-separated row, in the
            // order collected.
            fileName = runLayer.BasePath + ".neucode.recal2.txt";
            sw = new StreamWriter(fileName);
            sw.WriteLine("m/z\tscan ind\tdm[ppm]");
            for (int j = 0; j < ppms.Count; j++)
            {
                sw.WriteLine(Parser.ToString(mzs[j]) + "\t" + Parser.ToString(scanInds[j]) + "\t" + Parser.ToString(ppms[j]));
            }

            sw.Close();
        }

        private static void CalcProfiles(Multiplet multiplet, PeakListLayer peakList, double[][] dm, double m1, int charge, int[][] clInds, int kcount, List<double> ppms
            , List<double> mzs, List<int> scanInds)
        {
            // Cluster k of the multiplet is paired with row k of dm, so dm needs at least as many
            // rows as the multiplet has clusters.
            for (int k = 0; k < multiplet.IsotopeClusterIndices.Length; k++)
            {
                IsotopeCluster cluster = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[k]);
                double[] dmx = dm[k];
                for (int j = 0; j < cluster.Members.Length; j++)
                {
                    int index = j + cluster.IsotopePatternStart;
                    // IsotopePatternStart may be negative; members that fall before position zero
                    // are skipped.
                    if (index < 0) continue;
                    GetProfiles(m1, j, cluster, dmx, charge, clInds, peakList, kcount, ppms, mzs, scanInds);
                }
            }
        }

        private static void GetProfiles(double m1, int j, IsotopeCluster c, double[] dmx, int charge, int[][] clInds, PeakListLayer peakList, int kcount,
            List<double> ppms, List<double> mzs, List<int> scanInds)
        {
            // Shifts the monoisotopic mass by the average spacing for isotope number j +
            // IsotopePatternStart, so the expected positions fit this member.
            double deltaDm = MolUtil.GetAverageDifferenceToMonoisotope(m1, j + c.IsotopePatternStart);
            double[] dm1 = NeucodeQuant.Scale(dmx, m1 + deltaDm, charge, kcount);
            int ind = c.Members[j];
            // The peaks that clInds gives for this member are each grouped under the nearest
            // expected position in dm1.
            int[] indsPeak = clInds[ind];
            var profiles = new Dictionary<int, List<Peak>>();
            foreach (int index in indsPeak)
            {
                Peak peak = peakList.GetPeakNeucode(index);
                int ind2 = GetIndex(peak, dm1);
                if (ind2 < 0) continue;
                if (!profiles.ContainsKey(ind2)) profiles.Add(ind2, new List<Peak>());
                profiles[ind2].Add(peak);
            }
            // Every expected position is visited, including ones with no peaks, which then
            // contribute nothing.
            for (int i = 0; i < dm1.Length; i++)
            {
                FillProfile(profiles.ContainsKey(i) ? profiles[i] : new List<Peak>(), dm1[i], ppms, mzs, scanInds);
            }
        }

        private static void FillProfile(List<Peak> p, double dm1, List<double> ppms, List<double> mzs, List<int> scanInds)
        {
            foreach (Peak peak in p)
            {
                for (int i = 0; i < peak.ScanIndices.Length; i++)
                {
                    // Relative deviation in ppm; for example, a centroid at 500.002 against
                    // 500.000 gives about 4 ppm.
                    double ppm0 = (peak.MzCentroid[i] - dm1) / peak.MzCentroid[i] * 1e6;
                    // Only deviations under 10 ppm in magnitude are kept, so peaks far from their
                    // expected position don't skew the mode.
                    if (Math.Abs(ppm0) < 10)
                    {
                        ppms.Add(ppm0);
                        mzs.Add(peak.MzCentroid[i]);
                        scanInds.Add(peak.ScanIndices[i]);
                    }
                }
            }
        }

        private static int GetIndex(Peak peak, double[] dm1)
        {
            // Uses the peak's average centroid, whereas FillProfile scores each scan's centroid
            // separately.
            return ArrayUtils.ClosestIndex(dm1, peak.MzCentroidAvg);
        }
    }
}
