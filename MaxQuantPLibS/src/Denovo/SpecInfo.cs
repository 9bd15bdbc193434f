/*
 * Gathers one MS/MS spectrum's precursor charge and mass, fragment peaks and fragment-match
 * settings for de novo sequencing, looked up by MS2 index from a raw file, a peak list and MS/MS
 * data. The constructor fills the precursor values first, then the fragment arrays, then picks the
 * match settings by mass analyzer. CalcInterferingPeaks must run before MassMatch or RemoveNodes
 * whenever resolution is positive, because both read interferingPeak by peak index. RemoveNodes
 * replaces the fragment arrays, so per-peak arrays built earlier must be recomputed to match the
 * new indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using MsLib.Raw;

namespace MaxQuantPLibS.Denovo
{
    internal class SpecInfo
    {
        internal int charge;

        internal bool hasPrecursorMass;
        internal double peptideMass;
        internal double peptideMassError;

        internal int labelIndex;

        internal double[] fragmentMasses;
        internal double[] fragmentIntensities;

        internal double[] intensityScores;

        internal bool[] interferingPeak;

        internal MsLib.Fragment.FragmentSpectrumSettings ftd1;

        internal int scanNumber;
        internal double resolution;

        internal SpecInfo(RawFileLayer rawFile, MaxQuantPLibS.Data.Plist.PeakListLayer peakList, MsLib.Search.MsmsData msmsData, IDictionary<String, MsLib.Fragment.FragmentSpectrumSettings> msmsParams,
            int i, double ms2PrecShift)
        {
            scanNumber = rawFile.GetScanNumberFromMs2Index(i);
            resolution = rawFile.Ms2Resolution[i];

            // Precursor values are filled before the spectrum lookup, so they are set even when
            // the spectrum or its masses are missing.
            GetPrecursorInfo(out charge, out hasPrecursorMass, out peptideMass, out peptideMassError, out labelIndex,
                scanNumber, peakList, rawFile, i, ms2PrecShift);

            var spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            // On either early return, fragmentMasses and ftd1 stay null, and every later method
            // dereferences them.
            if (spectrum == null)
            {
                return;
            }
            fragmentMasses = spectrum.masses;
            fragmentIntensities = spectrum.intensities;
            if (fragmentMasses == null)
            {
                return;
            }

            // The dictionary indexer throws KeyNotFoundException if no settings exist for this
            // analyzer.
            ftd1 = msmsParams[spectrum.massAnalyzer];
        }

        internal bool MassMatch(double m1, double m2, int ind1, int ind2)
        {
            // The short-circuit skips interferingPeak when resolution is not positive; otherwise
            // ind1 and ind2 must be valid indices into the current fragment arrays.
            bool potentialInterference = resolution > 0 && (interferingPeak[ind1] || interferingPeak[ind2]);
            return ftd1.DeNovoMassMatch(m1, m2, potentialInterference);
        }

        /// <summary>
        /// Drops the path's peaks and their complementary peaks, keeping the remaining peaks in
        /// their original order.
        /// </summary>
        internal void RemoveNodes(SequencePath path)
        {
            var nodeSet = new HashSet<int>(path.Nodes);

            // GetComplement binary-searches path.Nodes, so the path's indices must be sorted
            // ascending.
            var complement = GetComplement(fragmentMasses, path.Nodes);
            foreach (int index in complement)
            {
                nodeSet.Add(index);
            }

            var massesNew = new List<double>();
            var intensitiesNew = new List<double>();
            for (int i = 0; i < fragmentMasses.Length; i++)
            {
                if (!nodeSet.Contains(i))
                {
                    massesNew.Add(fragmentMasses[i]);
                    intensitiesNew.Add(fragmentIntensities[i]);
                }
            }
            fragmentMasses = massesNew.ToArray();
            fragmentIntensities = intensitiesNew.ToArray();
        }

        /// <summary>
        /// Scores each peak by its intensity rank within a mass window of width winLen centred on
        /// it; the window lookups need fragmentMasses sorted ascending.
        /// </summary>
        internal void CalcIntensityScores(double probNorm, double winLen)
        {
            intensityScores = new double[fragmentMasses.Length];
            double halfWinDist = winLen / 2;
            for (int i = 0; i < fragmentMasses.Length; i++)
            {
                int ceilInd = ArrayUtils.CeilIndex(fragmentMasses, fragmentMasses[i] - halfWinDist);
                int floorInd = ArrayUtils.FloorIndex(fragmentMasses, fragmentMasses[i] + halfWinDist);

                int nHigherPeaks = 0, nEqualPeaks = 0;
                // The window always contains peak i itself, so nEqualPeaks is at least 1.
                for (int j = ceilInd; j <= floorInd; j++)
                {
                    if (fragmentIntensities[j] > fragmentIntensities[i])
                    {
                        nHigherPeaks++;
                    }
                    else if (fragmentIntensities[j] == fragmentIntensities[i])
                    {
                        nEqualPeaks++;
                    }
                }
                // Ties count as half a rank. Example: 2 higher peaks, only itself equal and
                // probNorm 10 give (2+1+0)/10 = 0.3 and a score of about 0.52.
                double probPeak = (nHigherPeaks + 1 + (nEqualPeaks - 1.0) / 2) / probNorm;
                intensityScores[i] = -Math.Log10(probPeak);
            }
        }

        /// <summary>
        /// Flags peaks whose neighbour lies within 1.5·m/resolution; at m 1000 and resolution 30000
        /// that is 0.05.
        /// </summary>
        internal void CalcInterferingPeaks()
        {
            interferingPeak = new bool[fragmentMasses.Length];
            if (resolution == 0)
            {
                return;
            }
            if (fragmentMasses.Length < 2)
            {
                return;
            }
            // The first peak uses 0 as its lower neighbour, so in practice only its upper
            // neighbour can flag it.
            interferingPeak[0] = HasNearbyPeak(0, fragmentMasses[0], fragmentMasses[1], 1.5 * fragmentMasses[0] / resolution);
            for (int i = 1; i < fragmentMasses.Length - 1; i++)
            {
                interferingPeak[i] = HasNearbyPeak(fragmentMasses[i - 1], fragmentMasses[i], fragmentMasses[i + 1], 1.5 * fragmentMasses[i] / resolution);
            }
            // double.MaxValue as the upper neighbour means only the lower neighbour can flag the
            // last peak.
            interferingPeak[fragmentMasses.Length - 1] = HasNearbyPeak(fragmentMasses[fragmentMasses.Length - 2], fragmentMasses[fragmentMasses.Length - 1], double.MaxValue,
                1.5 * fragmentMasses[fragmentMasses.Length - 1] / resolution);
        }

        private static bool HasNearbyPeak(double mm1, double mass, double mp1, double dm)
        {
            return Math.Abs(mm1 - mass) < dm || Math.Abs(mp1 - mass) < dm;
        }

        private IEnumerable<int> GetComplement(double[] masses, List<int> nodes)
        {
            var nodesAdd = new List<int>();
            foreach (int index in nodes)
            {
                // Singly charged complementary fragments sum to peptideMass plus two protons, so
                // peptideMass 1000 and mass 400 give about 602.0146.
                double m2 = (peptideMass - masses[index] + 2 * BaseLibS.Mol.Molecule.massProton);
                int index2 = ArrayUtils.ClosestIndex(masses, m2);
                // The complement is skipped when it is already in the path.
                if (nodes.BinarySearch(index2) >= 0)
                {
                    continue;
                }
                bool potentialInterference = resolution > 0 && interferingPeak[index2];
                if (ftd1.DeNovoMassMatch(masses[index2], m2, potentialInterference))
                {
                    nodesAdd.Add(index2);
                }
            }
            // Duplicates can appear here; the HashSet in RemoveNodes absorbs them.
            return nodesAdd.ToArray();
        }

        /// <summary>
        /// Tries a labelled multiplet, then an isotope cluster, and finally a lone peak or the raw
        /// file's precursor m/z with the default charge 2.
        /// </summary>
        private static void GetPrecursorInfo(out int charge, out bool hasPrecursorMass, out double mass, out double massErr, out int labelIndex,
            int scanNumber, MaxQuantPLibS.Data.Plist.PeakListLayer peakList, RawFileLayer rawFile, int i, double ms2PrecShift)
        {
            charge = 2;
            labelIndex = -1;
            var multiplet = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            hasPrecursorMass = true;
            if (multiplet != null)
            {
                int multipletIndex = multiplet[0];
                labelIndex = multiplet[1];
                charge = peakList.GetMultipletCharge(multipletIndex);
                mass = peakList.GetMultipletMassUncalibrated(multipletIndex, labelIndex);
                massErr = peakList.GetMultipletMassError(multipletIndex);
                return;
            }
            int clusterIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (clusterIndex != -1)
            {
                var cluster = peakList.GetIsotopeCluster(clusterIndex);
                charge = cluster.Charge;
                // The mass is estimated from this single cluster, starting at its isotope pattern
                // start.
                mass = peakList.GetMassEstimate(new[] { clusterIndex }, new[] { cluster.IsotopePatternStart }, new double[1]);
                massErr = cluster.GetMassError(peakList.MassErrorNormalization, mass);
                return;
            }
            // Only the first two sources count as a real precursor mass; here charge stays 2.
            hasPrecursorMass = false;
            int peakInd = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            double mz;
            if (peakInd >= 0)
            {
                mz = peakList.GetMz(peakInd, double.NaN);
            }
            else
            {
                mz = rawFile.GetMs2MonoisotopicMz(i);
                // NaN or an m/z below 1 is treated as missing.
                if (double.IsNaN(mz) || mz < 1)
                {
                    mz = rawFile.GetMs2ParentMz(i, ms2PrecShift);
                }
            }
            // Example: m/z 501.00728 at charge 2 gives (501.00728 − 1.00728)·2 = 1000.
            mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
            // No mass error is known for this fallback.
            massErr = double.NaN;
        }
    }
}
