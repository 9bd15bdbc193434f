/*
 * Turns a tab-separated isotope-pattern text file into one chosen scan per peptide sequence and
 * then into element-specific feature rows. ReadAndFilterIsoPatternFile returns a dictionary of
 * sequence to (charge, scan number, three spectra), and PeaksToFeatures or PeaksToFeaturesAll30
 * consume that dictionary. Those two pass each entry's spectra through one of the PeaksToFeatures*
 * variants and write a tab-separated feature file. Normalization then reads such a feature file
 * back and min-max scales one peptide's row with ranges from the config folder, giving an SVM
 * input vector. The only state shared between steps is what passes through these dictionaries and
 * files.
 */
using MsLib.Data.Features;
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using MsLib.Search;

namespace MsLib.Peaks
{
    /// <summary>
    /// Stateless helpers that parse the isotope-pattern file and derive peak-shape features; the
    /// three spectra of an entry are read by index as precursor (0), +1 (1) and +2 (2).
    /// </summary>
    public static class IsoPattern
    {

        /// <summary>
        /// Reads the file in one pass and keeps, for each sequence with the allowed charge, the
        /// three spectra of the scan with the largest single intensity. A sequence header starts a
        /// new block, and the previous block is stored when the next header arrives or the file
        /// ends. When a sequence occurs again, the stored block is replaced only by a block with a
        /// strictly larger peak.
        /// </summary>
        public static Dictionary<string, Tuple<int, int, List<Spectrum>>> ReadAndFilterIsoPatternFile( string isoPatternFilePath,
                                                                        int allowedCharge, string atom)
        {
            //Dictionary contains (sequence, (charge, scannumber, spectra))
            Dictionary<string, Tuple<int, int, List<Spectrum>>> filteredIsoPatterns 
                = new Dictionary<string,Tuple<int,int,List<Spectrum>>>();
            // Per-block state: the best scan's spectra and number so far, plus the sequence and
            // charge from the last header; spectra stays empty until a scan under the allowed
            // charge is accepted.
            List<Spectrum> spectra = new List<Spectrum>();
            string seq = "";
            int charge = 0;
            int scannumber = 0;
            // Running maximum over all scans of the current block, not just one scan; it is reset
            // at each header.
            float largestIntensityInScan = 0;

            bool isFirstSeq = true;

            // Matches a header such as ">PEPTIDE|2", with group 1 holding the sequence and group 2
            // the charge.
            Regex reChargeAndSeq = new Regex(@"^>([A-Z]*)\|([0-9]*)");
            // Matches lines starting with "scan_" followed by the scan number, e.g. "scan_1532".
            Regex reScan = new Regex(@"^scan_([0-9]*)");
            String line;

            // Both header and scan regexes are tried on every line, so a line is handled according
            // to whichever one matches.
            var fileC = new StreamReader(isoPatternFilePath);

            while ((line = fileC.ReadLine()) != null)
            {
                line = line.Replace("\n", "");

                Match matchChargeAndSeq = reChargeAndSeq.Match(line);
                Match matchScan = reScan.Match(line);


                // A header first stores the block it closes and then loads the new sequence and
                // charge.
                if (matchChargeAndSeq.Success)
                {
                    // spectra is only filled under the allowed charge, so a block with another
                    // charge, or with no accepted scan, is never stored.
                    if (!isFirstSeq && spectra.Count > 0)
                    {
                        //there can be duplicates of the same sequence; only one of them is kept
                        if (!filteredIsoPatterns.ContainsKey(seq))
                        {
                            // The tuple holds the list reference; each accepted scan builds a
                            // fresh list, so later scans never change what is stored here.
                            filteredIsoPatterns.Add(seq, new Tuple<int,int, List<Spectrum>>(charge, scannumber, spectra));
                        }
                        else
                        {
                             // Recomputes the stored entry's peak as the largest intensity over
                             // all its spectra, since the dictionary does not keep that value.
                             List<Spectrum> specList = filteredIsoPatterns[seq].Item3;

                             float largestIntensityStoredSpectrum = 0;

                             foreach (var s in specList)
                             {
                                 if (largestIntensityStoredSpectrum < s.CopyIntensities().Max())
                                 {
                                     largestIntensityStoredSpectrum = s.CopyIntensities().Max();
                                 }
                             }
                          
                            
                             // The running maximum equals the largest intensity of the chosen
                             // scan, because that scan was chosen for raising it.
                             float intensityOfCurrentSpectrum = largestIntensityInScan;

                             //only replace old entry if the current spectrum is better
                             //look at largest intensity peak
                             if (intensityOfCurrentSpectrum > largestIntensityStoredSpectrum){
                                // Ties keep the earlier entry; a later duplicate must have a
                                // strictly larger peak. Example: stored peak 500 and new peak 500
                                // keeps the old scan.
                                filteredIsoPatterns.Remove(seq);
                                filteredIsoPatterns.Add(seq, new Tuple<int, int, List<Spectrum>>(charge, scannumber, spectra));
                             }
                        }

                        // Resetting here starts the next block empty; this happens only when
                        // something was stored or compared.
                        spectra = new List<Spectrum>();
                        scannumber = 0;
                    }

                    // From now on every header closes a block, including the first one after the
                    // start of the file.
                    isFirstSeq = false;

                    seq = matchChargeAndSeq.Groups[1].ToString();                                     
                    // An empty charge group makes Convert.ToInt32 throw a FormatException, which
                    // ends the read.
                    charge = Convert.ToInt32(matchChargeAndSeq.Groups[2].ToString());
                    largestIntensityInScan = 0;
                }

                // Every line of a block with another charge, including its scan lines, is skipped
                // until the next header.
                if (charge != allowedCharge)
                {
                    continue;
                }
                else if (matchScan.Success)
                {
                    // A scan line is expected as "scan_N", then three tab-separated fields for
                    // precursor, +1 and +2, each "m1;m2;...|i1;i2;...".
                    string[] values = line.Split('\t');
                    int currentScan = Convert.ToInt32(matchScan.Groups[1].ToString());

                    // Scans that lack any of the three fields are dropped whole, so a stored entry
                    // always has exactly three spectra.
                    if (values[1] != "" && values[2] != "" && values[3] != "")
                    {
                        List<Spectrum> spectrumPvalues = new List<Spectrum>();
                        bool foundLargestIntensityInIsoPatternOfOneSpec = false;

                        // Builds one Spectrum per field in column order, so index 0 is the
                        // precursor, 1 is +1 and 2 is +2.
                        for(int i = 1; i<4; i++)
                        {
                            if (values[i] != "")
                            {
                                // Masses and intensities are split separately; their counts are
                                // not compared here.
                                string[] massesAndInts = values[i].Split('|');
                                string[] masses =  massesAndInts[0].Split(';');
                                string[] ints = massesAndInts[1].Split(';');

                                double[] Masses = new double[masses.Length];
                                for (int j = 0; j < masses.Length; j++)
                                {
                                    Masses[j] = Convert.ToDouble(masses[j]);
                                }
                                float[] Intensities = new float[ints.Length];
                                for (int k = 0; k < ints.Length; k++)
                                {
                                    Intensities[k] = Convert.ToSingle(ints[k]);

                                    // The maximum is taken over all three fields, so a large +1 or
                                    // +2 peak can also make this scan win.
                                    if (Intensities[k] > largestIntensityInScan)
                                    {
                                        largestIntensityInScan = Intensities[k];
                                        foundLargestIntensityInIsoPatternOfOneSpec = true;
                                    }
                                }
                                spectrumPvalues.Add(new Spectrum(Masses, Intensities));

                            }
                            else
                            {
                                break;
                            }
                        }
                        // A scan replaces the current choice only if one of its peaks beats every
                        // earlier scan of the block. Example: scan 5 peaks at 100 and scan 7 at
                        // 80, so scan 5 is kept; scan 9 at 150 then wins.
                        if (foundLargestIntensityInIsoPatternOfOneSpec)
                        {
                            spectra = spectrumPvalues;
                            scannumber = currentScan;    
                        }
                    }
                    
                }
            }

            // Stores the last block, which no following header closes, with the same
            // keep-the-larger-peak rule.
            if (!isFirstSeq && charge == allowedCharge && spectra.Count > 0)
            {
                if (!filteredIsoPatterns.ContainsKey(seq))
                {
                    filteredIsoPatterns.Add(seq, new Tuple<int, int, List<Spectrum>>(charge, scannumber, spectra));
                }
                else
                {
                    //there can be duplicates of the same sequence; only one of them is kept
                    List<Spectrum> specList = filteredIsoPatterns[seq].Item3;

                    float largestIntensityStoredSpectrum = 0;

                    foreach (var s in specList)
                    {
                        if (largestIntensityStoredSpectrum < s.CopyIntensities().Max())
                        {
                            largestIntensityStoredSpectrum = s.CopyIntensities().Max();
                        }
                    }
                        
                    float intensityOfCurrentSpectrum = largestIntensityInScan;

                    //only replace old entry if the current spectrum is better
                    //look at largest intensity peak
                    if (intensityOfCurrentSpectrum > largestIntensityStoredSpectrum)
                    {
                        filteredIsoPatterns.Remove(seq);
                        filteredIsoPatterns.Add(seq, new Tuple<int, int, List<Spectrum>>(charge, scannumber, spectra));
                    }
                }
            }

                    
            // Closes the reader before returning the result; the dictionary holds only blocks with
            // the allowed charge and at least one accepted scan.
            fileC.Close();

            return filteredIsoPatterns;

        }


        /// <summary>
        /// Sulfur features: full shape statistics of precursor and +2, only the height of +1, the
        /// five +2-minus-precursor differences and the height proportion. A null spectrum returns
        /// null with allValuesAreValid false; otherwise validity comes from IsValidS.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesS(IList<Spectrum> peaks, int scanNumber,out bool allValuesAreValid)
        {
            RegressionFeatures features = new RegressionFeatures();

            // Reads index 0 to 2 without a count check, so fewer than three spectra throws instead
            // of returning null.
            Spectrum spectrumPrecursor = peaks[0];

            if (spectrumPrecursor == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses = spectrumPrecursor.CopyMasses();

            // The centroid call gets the middle index, the last index and the point count.
            // Example: 7 points give center 3, max 6, npoints 7; 6 points give center 3, max 5.
            int centerIndPm = masses.Length / 2;
            int maxIndPm = masses.Length - 1;
            int npointsPm = masses.Length;

            // The standard deviation, skewness and kurtosis below are taken about this centroid,
            // so it must be computed first.
            features.centerMassPm = FeatureCalc.CenterMass(0,
                centerIndPm, maxIndPm,
                spectrumPrecursor, npointsPm,
               CentroidPosition.Gaussian, scanNumber);
            features.centerMassPmRounded = Math.Round(features.centerMassPm, 2);
            features.stddevPm = FeatureCalc.StandardDeviation(spectrumPrecursor, features.centerMassPm);
            features.heightPm = FeatureCalc.Height(spectrumPrecursor);
            features.skewnessPm = FeatureCalc.Skewness(spectrumPrecursor, features.centerMassPm);
            features.kurtosisPm = FeatureCalc.Kurtosis(spectrumPrecursor, features.centerMassPm);
            features.massDeficitFeature = FeatureCalc.MassDeficit(features.centerMassPm);

            // Only the height of +1 is used for sulfur; its shape is not analysed.
            Spectrum spectrumPm1 = peaks[1];

            if (spectrumPm1 == null)
            {
                allValuesAreValid = false;
                return null;
            }

            // heightPm1 feeds the PeakFactorProportion call below together with the other two
            // heights.
            features.heightPm1 = FeatureCalc.Height(spectrumPm1);

            Spectrum spectrumPm2 = peaks[2];

            if (spectrumPm2 == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses2 = spectrumPm2.CopyMasses();

            // Unlike the precursor, the +2 index values are stored on the feature object.
            features.centerIndPm2 = masses2.Length / 2;
            features.maxIndPm2 = masses2.Length - 1;
            features.npointsPm2 = masses2.Length;

            features.centerMassPm2 = FeatureCalc.CenterMass(0,
                features.centerIndPm2, features.maxIndPm2,
                spectrumPm2, features.npointsPm2,
                CentroidPosition.Gaussian, scanNumber);
            features.stddevPm2 = FeatureCalc.StandardDeviation(spectrumPm2, features.centerMassPm2);
            features.heightPm2 = FeatureCalc.Height(spectrumPm2);
            features.skewnessPm2 = FeatureCalc.Skewness(spectrumPm2, features.centerMassPm2);
            features.kurtosisPm2 = FeatureCalc.Kurtosis(spectrumPm2, features.centerMassPm2);
            // Called only after all three heights are set, since it combines heightPm, heightPm1
            // and heightPm2.
            features.factorProportion = FeatureCalc.PeakFactorProportion(features.heightPm, features.heightPm1, features.heightPm2);

            // Differences are absolute, so only their size and not which peak is larger reaches
            // the features.
            features.dMassPm2 = Math.Abs(features.centerMassPm2 - features.centerMassPm);
            features.dStddevPm2 = Math.Abs(features.stddevPm2 - features.stddevPm);
            features.dHeightPm2 = Math.Abs(features.heightPm2 - features.heightPm);
            features.dSkewnessPm2 = Math.Abs(features.skewnessPm2 - features.skewnessPm);
            features.dKurtosisPm2 = Math.Abs(features.kurtosisPm2 - features.kurtosisPm);

            // A non-null result can still be marked invalid; callers write it only when this flag
            // is true.
            allValuesAreValid = features.IsValidS();

            return features;
          
        }



        /// <summary>
        /// Oxygen features: full shape statistics for precursor, +1 and +2. It keeps only height,
        /// skewness and kurtosis differences for +1, but all five for +2, and adds mass deficit and
        /// height proportion. Null handling matches the sulfur variant, and validity comes from
        /// IsValidO.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesO(IList<Spectrum> peaks, int scanNumber,out bool allValuesAreValid)
        {
            RegressionFeatures features = new RegressionFeatures();
            Spectrum spectrumPrecursor = peaks[0];



            if (spectrumPrecursor == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses = spectrumPrecursor.CopyMasses();

            int centerIndPm = masses.Length / 2;
            int maxIndPm = masses.Length - 1;
            int npointsPm = masses.Length;

            features.centerMassPm = FeatureCalc.CenterMass(0,
                centerIndPm, maxIndPm,
                spectrumPrecursor, npointsPm,
               CentroidPosition.Gaussian, scanNumber);
            features.centerMassPmRounded = Math.Round(features.centerMassPm, 2);
            features.stddevPm = FeatureCalc.StandardDeviation(spectrumPrecursor, features.centerMassPm);
            features.heightPm = FeatureCalc.Height(spectrumPrecursor);
            features.skewnessPm = FeatureCalc.Skewness(spectrumPrecursor, features.centerMassPm);
            features.kurtosisPm = FeatureCalc.Kurtosis(spectrumPrecursor, features.centerMassPm);

            Spectrum spectrumPm1 = peaks[1];

            if (spectrumPm1 == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses1 = spectrumPm1.CopyMasses();

            int centerIndPm1 = masses1.Length / 2;
            int maxIndPm1 = masses1.Length - 1;
            int npointsPm1 = masses1.Length;

            features.centerMassPm1 = FeatureCalc.CenterMass(0,
                centerIndPm1, maxIndPm1,
                spectrumPm1, npointsPm1,
                CentroidPosition.Gaussian, scanNumber);
            features.stddevPm1 = FeatureCalc.StandardDeviation(spectrumPm1, features.centerMassPm1);
            features.heightPm1 = FeatureCalc.Height(spectrumPm1);
            features.skewnessPm1 = FeatureCalc.Skewness(spectrumPm1, features.centerMassPm1);
            features.kurtosisPm1 = FeatureCalc.Kurtosis(spectrumPm1, features.centerMassPm1);

            // No mass-center or standard-deviation difference is computed for +1 in this variant.
            features.dHeightPm1 = Math.Abs(features.heightPm1 - features.heightPm);
            features.dSkewnessPm1 = Math.Abs(features.skewnessPm1 - features.skewnessPm);
            features.dKurtosisPm1 = Math.Abs(features.kurtosisPm1 - features.kurtosisPm);

            // Precursor and +1 features are already set when this check can return null, but a
            // null result discards them.
            Spectrum spectrumPm2 = peaks[2];

            if (spectrumPm2 == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses2 = spectrumPm2.CopyMasses();

            features.centerIndPm2 = masses2.Length / 2;
            features.maxIndPm2 = masses2.Length - 1;
            features.npointsPm2 = masses2.Length;

            features.centerMassPm2 = FeatureCalc.CenterMass(0,
                features.centerIndPm2, features.maxIndPm2,
                spectrumPm2, features.npointsPm2,
                CentroidPosition.Gaussian, scanNumber);
            features.stddevPm2 = FeatureCalc.StandardDeviation(spectrumPm2, features.centerMassPm2);
            features.heightPm2 = FeatureCalc.Height(spectrumPm2);
            features.skewnessPm2 = FeatureCalc.Skewness(spectrumPm2, features.centerMassPm2);
            features.kurtosisPm2 = FeatureCalc.Kurtosis(spectrumPm2, features.centerMassPm2);

            // Same five +2 differences as the sulfur variant.
            features.dMassPm2 = Math.Abs(features.centerMassPm2 - features.centerMassPm);
            features.dStddevPm2 = Math.Abs(features.stddevPm2 - features.stddevPm);
            features.dHeightPm2 = Math.Abs(features.heightPm2 - features.heightPm);
            features.dSkewnessPm2 = Math.Abs(features.skewnessPm2 - features.skewnessPm);
            features.dKurtosisPm2 = Math.Abs(features.kurtosisPm2 - features.kurtosisPm);

            features.massDeficitFeature = FeatureCalc.MassDeficit(features.centerMassPm);
            features.factorProportion = FeatureCalc.PeakFactorProportion(features.heightPm, features.heightPm1, features.heightPm2);

            // Validity comes from IsValidO, so a different set of fields is checked than for
            // sulfur.
            allValuesAreValid = features.IsValidO();

            return features;

        }






        /// <summary>
        /// Hydrogen features use only the precursor: its centroid, the rounded centroid and the
        /// mass deficit; spectra 1 and 2 are never read, so peaks may hold only one element.
        /// </summary>
        public static RegressionFeatures PeaksToFeaturesH(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            RegressionFeatures features = new RegressionFeatures();
            Spectrum spectrumPrecursor = peaks[0];

            if (spectrumPrecursor == null)
            {
                allValuesAreValid = false;
                return null;
            }

            double[] masses = spectrumPrecursor.CopyMasses();

            int centerIndPm = masses.Length / 2;
            int maxIndPm = masses.Length - 1;
            int npointsPm = masses.Length;

            features.centerMassPm = FeatureCalc.CenterMass(0,
                centerIndPm, maxIndPm,
                spectrumPrecursor, npointsPm,
                CentroidPosition.Gaussian, scanNumber);
            features.centerMassPmRounded = Math.Round(features.centerMassPm, 2);

            features.massDeficitFeature = FeatureCalc.MassDeficit(features.centerMassPm);

            // Validity comes from IsValidH, over the few fields set here.
            allValuesAreValid = features.IsValidH();

            return features;

        }



        /// <summary>
        /// Computes every feature of the S and O variants plus the +1 mass and standard-deviation
        /// differences, then checks with IsValidAll.
        /// </summary>
        private static RegressionFeatures PeaksToFeaturesAll(IList<Spectrum> peaks, int scanNumber, out bool allValuesAreValid)
        {
            RegressionFeatures features = new RegressionFeatures();
            // There are no null checks here, so a null spectrum throws a NullReferenceException at
            // CopyMasses instead of returning null.
            Spectrum spectrumPrecursor = peaks[0];

            double[] masses = spectrumPrecursor.CopyMasses();

            int centerIndPm = masses.Length / 2;
            int maxIndPm = masses.Length - 1;
            int npointsPm = masses.Length;

            features.centerMassPm = FeatureCalc.CenterMass(0,
                centerIndPm, maxIndPm,
                spectrumPrecursor, npointsPm,
               CentroidPosition.Gaussian, scanNumber);
            features.centerMassPmRounded = Math.Round(features.centerMassPm, 2);
            features.stddevPm = FeatureCalc.StandardDeviation(spectrumPrecursor, features.centerMassPm);
            features.heightPm = FeatureCalc.Height(spectrumPrecursor);
            features.skewnessPm = FeatureCalc.Skewness(spectrumPrecursor, features.centerMassPm);
            features.kurtosisPm = FeatureCalc.Kurtosis(spectrumPrecursor, features.centerMassPm);

            Spectrum spectrumPm1 = peaks[1];

            double[] masses1 = spectrumPm1.CopyMasses();

            int centerIndPm1 = masses1.Length / 2;
            int maxIndPm1 = masses1.Length - 1;
            int npointsPm1 = masses1.Length;

            features.centerMassPm1 = FeatureCalc.CenterMass(0,
                centerIndPm1, maxIndPm1,
                spectrumPm1, npointsPm1,
                CentroidPosition.Gaussian, scanNumber);
            features.stddevPm1 = FeatureCalc.StandardDeviation(spectrumPm1, features.centerMassPm1);
            features.heightPm1 = FeatureCalc.Height(spectrumPm1);
            features.skewnessPm1 = FeatureCalc.Skewness(spectrumPm1, features.centerMassPm1);
            features.kurtosisPm1 = FeatureCalc.Kurtosis(spectrumPm1, features.centerMassPm1);

            features.dMassPm1 = Math.Abs(features.centerMassPm1 - features.centerMassPm);
            features.dStddevPm1 = Math.Abs(features.stddevPm1 - features.stddevPm);
            features.dHeightPm1 = Math.Abs(features.heightPm1 - features.heightPm);
            features.dSkewnessPm1 = Math.Abs(features.skewnessPm1 - features.skewnessPm);
            features.dKurtosisPm1 = Math.Abs(features.kurtosisPm1 - features.kurtosisPm);

            Spectrum spectrumPm2 = peaks[2];
            double[] masses2 = spectrumPm2.CopyMasses();

            // The +2 index values stay local and are not written to centerIndPm2, maxIndPm2 or
            // npointsPm2 on the feature object.
            int centerIndPm2 = masses2.Length / 2;
            int maxIndPm2 = masses2.Length - 1;
            int npointsPm2 = masses2.Length;

            features.centerMassPm2 = FeatureCalc.CenterMass(0,
                centerIndPm2, maxIndPm2,
                spectrumPm2, npointsPm2,
                CentroidPosition.Gaussian, scanNumber);
            features.stddevPm2 = FeatureCalc.StandardDeviation(spectrumPm2, features.centerMassPm2);
            features.heightPm2 = FeatureCalc.Height(spectrumPm2);
            features.skewnessPm2 = FeatureCalc.Skewness(spectrumPm2, features.centerMassPm2);
            features.kurtosisPm2 = FeatureCalc.Kurtosis(spectrumPm2, features.centerMassPm2);

            features.dMassPm2 = Math.Abs(features.centerMassPm2 - features.centerMassPm);
            features.dStddevPm2 = Math.Abs(features.stddevPm2 - features.stddevPm);
            features.dHeightPm2 = Math.Abs(features.heightPm2 - features.heightPm);
            features.dSkewnessPm2 = Math.Abs(features.skewnessPm2 - features.skewnessPm);
            features.dKurtosisPm2 = Math.Abs(features.kurtosisPm2 - features.kurtosisPm);

            features.massDeficitFeature = FeatureCalc.MassDeficit(features.centerMassPm);
            features.factorProportion = FeatureCalc.PeakFactorProportion(features.heightPm, features.heightPm1, features.heightPm2);

            // Only this flag decides whether PeaksToFeaturesAll30 writes the row.
            allValuesAreValid = features.IsValidAll();

            return features;

        }

        /// <summary>
        /// Writes one feature file for the element named in the iso-pattern file name. It writes
        /// the element's header plus two extra columns, then one row per valid entry. The row is
        /// built by the S, O or H variant and ends with the element count divided by the rounded
        /// precursor centroid, followed by the element count itself.
        /// </summary>
        public static void PeaksToFeatures(Dictionary<string, Tuple<int, int,List<Spectrum>>> filteredIsoPatterns,
                                           string featureFilename, string isoPatternFilename)
        {
                    
                    

            var fileFeatures = new StreamWriter(featureFilename);

            // The element symbols passed to CountAtomTypes; only the file's element is written
            // out.
            List<string> Elements = new List<string> { "S", "O", "H", "C", "N" };
            ChemElement[] elementList = ChemElements.Elements;



            // Extract the name of the element
            Regex element = new Regex(@".*_([S,O,H]).isoPattern");
            // The element is taken from the file name. Example: "run1_S.isoPattern" gives "S".
            Match matchElementName = element.Match(isoPatternFilename);
            string element_name = matchElementName.Groups[1].ToString();
            bool oSequenceIsEchelon = false;


            // The header comes from the shared per-element table, which GetSvmInput also uses to
            // locate columns when reading this file back.
            fileFeatures.Write(ElementSpecificFeatures.element2IndependentFeatureHeader[element_name]);
            fileFeatures.Write("#" + element_name + "/mass center pm" + "\t" + "#" + element_name + "\n");




            // Rows follow the dictionary's key enumeration order.
            foreach (string seq in filteredIsoPatterns.Keys)
            {

                int charge = filteredIsoPatterns[seq].Item1;
                int scannumber = filteredIsoPatterns[seq].Item2;
                List<Spectrum> spectraWithThatScannumber = filteredIsoPatterns[seq].Item3;

                // The counts and composition come from the sequence alone, not from the spectra.
                Dictionary<string, int> elementCount = Atom.CountAtomTypes(seq, Elements, elementList);
                string atomic_composition = Atom.GetAtomicComposition(seq, elementList);
                RegressionFeatures features = null;
                // Exactly one branch runs for S, O or H; each sets oSequenceIsEchelon through its
                // out parameter.
                if (element_name.Equals("S"))
                {
                    features = PeaksToFeaturesS(spectraWithThatScannumber, scannumber,out oSequenceIsEchelon);
                    if (oSequenceIsEchelon)
                    {
                        fileFeatures.Write(features.GetStringS(seq, atomic_composition, charge, scannumber));
                    }
                }
                else if (element_name.Equals("O"))
                {
                    features = PeaksToFeaturesO(spectraWithThatScannumber, scannumber,out oSequenceIsEchelon);
                    if (oSequenceIsEchelon)
                    {
                        fileFeatures.Write(features.GetStringO(seq, atomic_composition, charge, scannumber));
                    }
                }
                else if (element_name.Equals("H"))
                {
                    features = PeaksToFeaturesH(spectraWithThatScannumber, scannumber, out oSequenceIsEchelon);
                    if (oSequenceIsEchelon)
                    {
                        fileFeatures.Write(features.GetStringH(seq, atomic_composition, charge, scannumber));
                    }
                }


                // The trailing columns are written only for valid entries whose count dictionary
                // has at least one key.
                if ((elementCount.Keys.Count > 0) & oSequenceIsEchelon)
                {
                    // We calculate [#element / mass center pm]
                    if (matchElementName.Success)
                    {
                        double number_of_element = Convert.ToDouble(elementCount[element_name]);
                        // Example: 2 sulfur atoms and a rounded centroid of 1000.00 give 0.002.
                        // The divisor is the centroid rounded to 2 decimals, and the quotient is
                        // rounded to 7 decimals.
                        fileFeatures.Write(Math.Round((number_of_element / features.centerMassPmRounded), 7) + "\t");
                    }
                    // Loops over all symbols but writes only the count of the file's element,
                    // formatted with the invariant culture.
                    foreach (string atom in Elements)
                    {
                        if (atom.Equals(element_name))
                        {
                            fileFeatures.Write(elementCount[atom].ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    fileFeatures.Write("\n");
                    // Clears the flag so a later entry where no branch runs does not reuse this
                    // entry's result.
                    oSequenceIsEchelon = false;
                }

            }

            fileFeatures.Close();


        }



        /// <summary>
        /// Writes the complete feature set for every entry, whatever the file's element. It uses
        /// PeaksToFeaturesAll and the fixed header below, and keeps the same two trailing element
        /// columns as PeaksToFeatures.
        /// </summary>
        public static void PeaksToFeaturesAll30(Dictionary<string, Tuple<int, int, List<Spectrum>>> filteredIsoPatterns,
       string featureFileName, string isoPatternFilename)
        {
            var fileFeatures = new StreamWriter(featureFileName);

            List<string> Elements = new List<string> { "S", "O", "H", "C", "N" };
            ChemElement[] elementList = ChemElements.Elements;

            // Extract the name of the element
            Regex element = new Regex(@".*_([S,O,H]).isoPattern");
            Match matchElementName = element.Match(isoPatternFilename);
            string element_name = matchElementName.Groups[1].ToString();

            // Four identifier columns are followed by 27 feature columns: five stats for each
            // peak, five differences each for +1 and +2, then MDF and X+2/X+1.
            fileFeatures.Write("sequence" + "\t" + "atomic composition" + "\t" + "charge" + "\t" 
                + "scan number" + "\t" + "mass center pm" + "\t" + "stddev pm" + "\t" + "height pm" + "\t"
                + "skewness pm" + "\t" + "kurtosis pm" + "\t"
                + "mass center pm+1" + "\t" + "stddev pm+1" + "\t" + "height pm+1" + "\t"
                + "skewness pm+1" + "\t" + "kurtosis pm+1" + "\t"
                + "D mass center pmpm+1" + "\t" + "D stddev pmpm+1" + "\t" + "D height pmpm+1" + "\t"
                + "D skewness pmpm+1" + "\t" + "D kurtosis pmpm+1" + "\t"
                + "mass center pm+2" + "\t" + "stddev pm+2" + "\t" + "height pm+2" + "\t"
                + "skewness pm+2" + "\t" + "kurtosis pm+2" + "\t"
                + "D mass center pmpm+2" + "\t" + "D stddev pmpm+2" + "\t" + "D height pmpm+2" + "\t"
                + "D skewness pmpm+2" + "\t" + "D kurtosis pmpm+2" 
                + "\t" + "MDF" + "\t" + "X+2/X+1" + "\t");


            // The element still comes from the file name, so the last two columns depend on it.
            fileFeatures.Write("#" + element_name + "/mass center pm" + "\t" + "#" + element_name + "\n");
               
               
                


            foreach (string seq in filteredIsoPatterns.Keys)
            {
                int charge = filteredIsoPatterns[seq].Item1;
                int scannumber = filteredIsoPatterns[seq].Item2;
                List<Spectrum> spectraWithThatScannumber = filteredIsoPatterns[seq].Item3;

                Dictionary<string, int> elementCount = Atom.CountAtomTypes(seq, Elements, elementList);
                string atomic_composition = Atom.GetAtomicComposition(seq, elementList);
                bool oSequenceIsEchelon;
              
                // The flag is declared per iteration here, so each entry's flag comes only from
                // its own call.
                RegressionFeatures features = PeaksToFeaturesAll(spectraWithThatScannumber, scannumber, out oSequenceIsEchelon);
                if (oSequenceIsEchelon)
                {
                    fileFeatures.Write(features.GetStringAll(seq, atomic_composition, charge, scannumber));
                }

                // Same trailing columns as PeaksToFeatures; here the count is written with the
                // writer's default formatting.
                if ((elementCount.Keys.Count > 0) & oSequenceIsEchelon)
                {
                    // We calculate [#element / mass center pm]
                    if (matchElementName.Success)
                    {
                        double number_of_element = Convert.ToDouble(elementCount[element_name]);
                        fileFeatures.Write(Math.Round((number_of_element / features.centerMassPmRounded), 7) + "\t");
                    }
                    foreach (string atom in Elements)
                    {
                        if (atom.Equals(element_name))
                        {
                            fileFeatures.Write(elementCount[atom]);
                        }
                    }
                    fileFeatures.Write("\n");
                }

            }

            fileFeatures.Close();
        }  
         


    }



    /// <summary>
    /// Min-max scaling of feature values using per charge, element and resolution ranges stored as
    /// text files in the config folder.
    /// </summary>
    public static class Normalization
    {

        /// <summary>
        /// All range files are looked up in this folder under the configuration path.
        /// </summary>
        private static readonly string fileFolder = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure");


      


        

        /// <summary>
        /// Get the feature names and the min and the max of the features
        /// </summary>
        /// <param name="charge">charge of the peptide</param>
        /// <param name="element">element</param>
        /// <param name="resolution">resolution: 30000, 120000</param>
        /// <returns>Dictionary of tuples of the min and max (min,max) values keyed with their feature names</returns>
        public static Dictionary<string, Tuple<double, double>> GetFeaturesMinMaxDict( int charge, 
            string element, int resolution)
        {
            Dictionary<string, Tuple<double, double>> fea2minMax = new Dictionary<string, Tuple<double, double>>();

            // Example: charge 2, element "S" and resolution 30000 give
            // "charge2_S_30000_FeaturesMinMax.txt"; a missing file throws when the reader opens
            // it.
            string fileName = fileFolder + Path.DirectorySeparatorChar + "charge" + charge + "_" + element + "_"
                                  + resolution + "_FeaturesMinMax.txt";
            StreamReader fileS = new StreamReader(fileName);
            string line;

            while ((line = fileS.ReadLine()) != null)
            {
                string[] values = line.Split('\t');

                // Any line whose first field is "Feature" is treated as the header and skipped;
                // every other line must have name, min and max.
                if (!values[0].Equals("Feature"))
                {
                    string feature = values[0];
                    double minV = Convert.ToDouble(values[1]);
                    double maxV = Convert.ToDouble(values[2]);
                    // A feature name that appears twice makes Dictionary.Add throw an
                    // ArgumentException.
                    fea2minMax.Add(feature, new Tuple<double, double>(minV, maxV));
                }

            }

            fileS.Close();
            return fea2minMax;
        }

        /// <summary>
        /// Normalize one feature
        /// </summary>
        /// <param name="featureName">the name of the feature to normalize</param>
        /// <param name="unnormalizedValue">the value of the feature to be normalized</param>
        /// <param name="minMaxDict">dictionary with the minimum and maximum of the features keyed with the feature name</param>
        /// <returns>the normalized value of the feaure</returns>
        public static double NormalizeOneFeature(string featureName, double unnormalizedValue, Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            // NaN and infinite inputs keep this default and normalize to 0.
            double normalizedValue = 0.0;

            double min = minMaxDict[featureName].Item1;
            double max = minMaxDict[featureName].Item2;

            // A feature name missing from the dictionary has already thrown a KeyNotFoundException
            // above.
            if (!(double.IsNaN(unnormalizedValue) || double.IsInfinity(unnormalizedValue)))
            {
                // Scales so that min maps to 0 and max to 1. Example: min 2, max 10 and value 6
                // give 0.5. Values outside the range give results below 0 or above 1. If max
                // equals min the factor is infinite, so the result is infinite, or NaN when the
                // value equals min.
                normalizedValue = 0.0 + (1 / (max - min)) * (unnormalizedValue - min);
            }

            // Rounding to 8 decimals means unnormalizing the result returns the input only to
            // within that precision.
            return Math.Round(normalizedValue, 8);
        }

        /// <summary>
        /// Inverse of NormalizeOneFeature: value times (max - min) plus min.
        /// </summary>
        public static double UnnormalizeOneFeature(string featureName, double normalizedValues,
                                                   Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            double min = minMaxDict[featureName].Item1;
            double max = minMaxDict[featureName].Item2;

            // Example: min 2, max 10 and 0.5 give 6. A 0 that stood for NaN or infinity comes back
            // as min.
            return ((normalizedValues - 0) / (1 / (max - min))) + min;
        }



        /// <summary>
        /// Applies UnnormalizeOneFeature to each value in turn and keeps the input order.
        /// </summary>
        public static List<double> UnnormalizeList(string feature, List<double> allValuesForOneFeature,
                                                    Dictionary<string, Tuple<double, double>> minMaxDict)
        {
            List<double> unnormalizedList = new List<double>();
            foreach (double d in allValuesForOneFeature)
            {
                double unnormalizedVal = UnnormalizeOneFeature(feature, d, minMaxDict);
                unnormalizedList.Add(unnormalizedVal);
            }

            return unnormalizedList;
        }


        /// <summary>
        /// Read one line from the a feature file of one fit and normalizes it with a min max dict,
        /// so that the normalized input is ready for the svm
        /// </summary>
        /// <param name="peptideSeq">sequence of one peptide</param>
        /// <param name="identifiedInRawFile"> </param>
        /// <param name="charge"> Charge of the peptide</param>
        /// <param name="element">element</param>
        /// <param name="resolution"> resolution of the MS</param>
        /// <returns>the normalized feature vector</returns>
        public static BaseVector GetSvmInput(string peptideSeq, string identifiedInRawFile, int charge, string element, int resolution)
        {
            // The file name is built from the raw-file prefix, element and charge, e.g.
            // "raw1_S_charge2.features.txt".
            StreamReader file = new StreamReader(identifiedInRawFile + "_" + element + "_charge" + charge + ".features.txt");
            string[] header = ElementSpecificFeatures.element2IndependentFeatureHeader[element].Split('\t');

            Dictionary<string, Tuple<double,double>> feature2minMax = GetFeaturesMinMaxDict( charge, element, resolution);
            // The vector skips the first four header columns and the last header field. Example: a
            // header of 10 fields gives 5 slots, filled from columns 4 to 8.
            double[] normalizedArray = new double[header.Length - 4 - 1 ];

            string feaSetLine;
             while ((feaSetLine = file.ReadLine()) != null)
            {
                string[] values = feaSetLine.Split('\t');

                // Only the first line whose first field equals the sequence is used; if none does,
                // the zero-filled array is returned.
                if (values[0].Equals(peptideSeq))
                {
                    // Each column's name is taken from the header at the same index, so the file's
                    // columns must follow that header's order.
                    for (int i = 4; i < (header.Length - 1 ); i++)
                    {
                        string featureName = header[i];
                        double normalizedVal = NormalizeOneFeature(featureName, Convert.ToDouble(values[i]), feature2minMax);
                        normalizedArray[i - 4] = normalizedVal;
                    }

                    // Stops at the first match, so later rows for the same sequence are ignored.
                    break;
                }

            }

            file.Close();

            // Wraps the normalized values, in header order, as the SVM input vector.
            return new DoubleArrayVector(normalizedArray);
        }
 

    }
}
