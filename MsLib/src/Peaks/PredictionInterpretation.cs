/*
 * Turns a regression prediction into an element atom count by unnormalizing it and multiplying it
 * by the peptide's mass center. GetElementCount looks up one peptide in a per-raw-file features
 * table and converts its prediction through PredictionToAtomCount. GetPredictionInterpretation
 * rewrites a whole prediction table with atom counts, error, interval bounds and range checks. It
 * then saves the intervals per charge, element and resolution under fileFolder, which is the file
 * GetPredictionInterval later reads back. Every min/max dictionary comes from Normalization for
 * the same charge, element and resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using BaseLibS.Util;

namespace MsLib.Peaks
{
    public static class PredictionInterpretation
    {
        /// <summary>
        /// This is the folder of the per-charge, element and resolution interval files:
        /// GetPredictionInterpretation writes them and GetPredictionInterval reads them, so both
        /// must build the same file name.
        /// </summary>
        static readonly string fileFolder = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure");
        /// <summary>
        /// At the extension step this is cast to int, so 0.00 becomes 0 and the interval bounds
        /// leave GetPredictionInterval unchanged.
        /// </summary>
        private const double intervalExtensionFrac = 0.00;

        /// <summary>
        /// Returns the prediction in terms of atom count
        /// </summary>
        public static int GetElementCount(string peptideSeq, string identifiedInRawFile, float prediction, int charge, string element, int resolution)
        {
            // If the peptide is not found in the feature file, -1 stays here and -1 is returned
            // as the atom count.
            double centerMass = -1;
            // Only S, O and H get a column index for the mass center, and the three lookups below
            // are the only places it is set.
            int centerMassInd = -1;

            // This is the key into the min/max dictionary; for example, element S gives "#S/mass
            // center pm", the same key form that DenormalizeOutputS uses.
            string centerMassFeature = "#" + element + "/mass center pm";

            if (element.Equals("S"))
            {
                centerMassInd = ElementSpecificFeatures.feature2IndexForSulfur["mass center pm"];
            }
            if (element.Equals("O"))
            {
                centerMassInd = ElementSpecificFeatures.feature2IndexForOxygen["mass center pm"];
            }
            if (element.Equals("H"))
            {
                centerMassInd = ElementSpecificFeatures.feature2IndexForHydrogen["mass center pm"];
            }

            Dictionary<String, Tuple<double, double>> minMaxDict = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);

            //open the data file
            StreamReader fileIn = new StreamReader(identifiedInRawFile + "_" + element + "_charge" + charge + ".features.txt");
            // Header rows begin with "seq" and are skipped. The first data row whose first field
            // equals the peptide wins, so later duplicates are never read.
            Regex comments = new Regex("^seq.*");
            String line = null;
            while ((line = fileIn.ReadLine()) != null)
            {
                line = line.Replace("\n", "");
                Match matchComments = comments.Match(line);
                if (!matchComments.Success)
                {
                    string[] fields = line.Split('\t');
                    if (fields[0].Equals(peptideSeq))
                    {
                        // The mass center is used exactly as stored in the file; only the
                        // prediction is unnormalized below.
                        centerMass = Convert.ToDouble(fields[centerMassInd]);
                        break;
                    }
                }
            }
            fileIn.Close();

            // This also catches a stored negative mass center, which is reported the same way as a
            // missing peptide.
            if (centerMass < 0)
            {
                return -1;
            }

            double _unnormCenterMass = Normalization.UnnormalizeOneFeature(centerMassFeature, Convert.ToDouble(prediction), minMaxDict);

            // Example: a mass center of 1500 and an unnormalized prediction of 0.002 give
            // round(3.0) = 3 atoms.
            return PredictionToAtomCount(centerMass, _unnormCenterMass);
        }

        /// <summary>
        /// Reads the interval for one predicted atom count, and both bounds stay -1 when no row's
        /// first column equals count. Any row containing a letter anywhere is skipped, such as the
        /// header written by GetPredictionInterpretation.
        /// </summary>
        public static void GetPredictionInterval(int count, int charge, string element, int resolution, out int lowerBound, out int upperBound)
        {

            int lb = -1;
            int ub = -1;

            //open the prediction interval file
            string predIntervalFile = Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" + resolution + "_PredInterval.txt");

            StreamReader fileIn = new StreamReader(predIntervalFile);
            Regex column = new Regex(@"[a-zA-Z].*");

            String line = null;
            while ((line = fileIn.ReadLine()) != null)
            {
                line = line.Replace("\n", "");
                Match matchCol = column.Match(line);

                if (!matchCol.Success)
                {
                    string[] fields = line.Split('\t');

                    if ((Convert.ToInt32(fields[0])).CompareTo(count) == 0)
                    {
                        lb = Convert.ToInt32(fields[1]);
                        ub = Convert.ToInt32(fields[2]);
                        break;
                    }
                }
            }
            fileIn.Close();

            lowerBound = lb;
            upperBound = ub;

            bool extendInterval = true;

            if (extendInterval == true)
            {

                int intervalExtension = (int)(intervalExtensionFrac);

                lowerBound = lowerBound - intervalExtension;
                upperBound = upperBound + intervalExtension;
            }


        }




        /// <summary>
        /// Returns the prediction with the interpretation
        /// </summary>
        public static void GetPredictionInterpretation(string inputFilename, string outputFilename, string predictionFeature, int minimalDataPointsForPi, int charge, string element, int resolution)
        {
            String line = null;

            //initialize the index of the mass center pm and prediction features
            int indexCenterMass = -1;
            int indexPrediction = -1;
            int indexElementRef = -1;

            //open the data file
            StreamReader fileIn = new StreamReader(inputFilename);

            //open a file to save the new data file
            StreamWriter fileOut = new StreamWriter(outputFilename);

            //regular expression checks
            Regex column = new Regex(@"^[a-z,A-Z]");
            // Lines starting with # are skipped entirely. A line starting with a letter, or with a
            // comma (which the character class also admits), is the header, and any other line is
            // data.
            Regex comment = new Regex(@"^#");
            Regex centerMass = new Regex(@"^mass center pm");
            Regex prediction = new Regex(@"^Prediction");
            // For a prediction feature such as "#S/mass center pm", group 1 is "#S", which is the
            // header of the column holding the reference atom count.
            Regex checkPred = new Regex(@"(^#\w).*");
            Match matchPred = checkPred.Match(predictionFeature);

            Dictionary<string, int> features2Index = new Dictionary<string, int>();
            List<string> features = new List<string>();


            Dictionary<String, Tuple<double, double>> minMaxDict = Normalization.GetFeaturesMinMaxDict(charge, element, resolution);

            // The intervals are computed from the whole input before the rewrite. They are keyed
            // by predicted atom count, and each holds the lower bound, the upper bound and the
            // number of rows behind it.
            Dictionary<int, Tuple<int, int, int>> pi = CreateFiles.PredictionIntervalCalculation(inputFilename, predictionFeature, minimalDataPointsForPi, minMaxDict);


            while ((line = fileIn.ReadLine()) != null)
            {
                line = line.Replace("\n", "");
                Match matchCol = column.Match(line);
                Match matchComments = comment.Match(line);
                string[] fields = line.Split('\t');

                if (!matchComments.Success)
                {
                    //if this is the column line
                    if (matchCol.Success)
                    {
                        for (int i = 0; i < fields.Length; i++)
                        {
                            //check if this column matches with mass center pm or prediction
                            Match matchCenter = centerMass.Match(fields[i]);
                            Match matchPrediction = prediction.Match(fields[i]);

                            //find the index of the mass center pm feature
                            if (matchCenter.Success)
                            {
                                // These are prefix matches, and later columns overwrite earlier
                                // ones, so each index ends at the last header beginning with "mass
                                // center pm" or "Prediction".
                                indexCenterMass = i;
                            }
                            if (matchPrediction.Success)
                            {
                                indexPrediction = i;
                            }


                            if (matchPred.Groups[1].ToString().Equals(fields[i]))
                            {
                                indexElementRef = i;
                            }
                            // Contains on predictionFeature is a substring test; for example,
                            // "mass center pm" is left out of the in-sample check when
                            // predictionFeature is "#S/mass center pm".
                            if (ElementSpecificFeatures.featureList.Contains(fields[i]) && (!fields[i].Equals("charge")) && (!predictionFeature.Contains(fields[i])))
                            {
                                features.Add(fields[i]);
                            }
                        }

                        // The appended header names line up one to one with the values written for
                        // each data row further down.
                        fileOut.Write(line + "\t" + "unnorm mass center pm\tunnorm prediction\t#pred\t|#-#pred|\tlower bound\tupper bound\tinterval\tinterval width\tin sample pred.\t# within interval\tpred within interval\t# for interval\n");

                        // Columns from "Prediction" onward stay out of the lookup, and Add throws
                        // if a column name repeats before that point.
                        for (int i = 0; i < fields.Length; i++)
                        {
                            //if the column equals the prediction feature, we dont need the remaining columns
                            if (fields[i].Equals("Prediction"))
                            {
                                break;
                            }
                            if (!fields[i].Equals("charge"))
                            {
                                features2Index.Add(fields[i], i);
                            }
                        }
                    }
                    //if this is the data line
                    else
                    {
                        // The mass center is rounded to 2 decimals and the prediction to 7 before
                        // they are multiplied into an atom count.
                        double _unnormCenterMass = Math.Round(Normalization.UnnormalizeOneFeature("mass center pm", Convert.ToDouble(fields[indexCenterMass]), minMaxDict), 2);
                        double _unnormPredictionFeature = Math.Round(Normalization.UnnormalizeOneFeature(predictionFeature, Convert.ToDouble(fields[indexPrediction]), minMaxDict), 7);

                        int predAtomCount = PredictionToAtomCount(_unnormCenterMass, _unnormPredictionFeature);
                        if (predAtomCount < 0)
                        {
                            predAtomCount = 0;
                        }
                        // This is parsed as an integer, so the reference column must hold whole
                        // numbers.
                        int refAtomCount = Convert.ToInt32(fields[indexElementRef]);

                        // Predicted counts with fewer than minimalDataPointsForPi rows have no interval.
                        if (!pi.ContainsKey(predAtomCount))
                        {
                            continue;
                        }
                        //Prediction interval boundaries
                        int l = pi[predAtomCount].Item1;
                        int u = pi[predAtomCount].Item2;
                        int num = pi[predAtomCount].Item3;

                        // Negative bounds are clamped to 0 for this row only; the pi entries keep
                        // their original values and are saved that way below.
                        if (l < 0)
                        {
                            l = 0;
                        }

                        if (u < 0)
                        {
                            u = 0;
                        }

                        string outLine = "[" + l + "," + u + "]";
                        int intervalWidth = u - l;

                        // Both ends of the interval count as inside. Example: predicted 3,
                        // reference 5 and interval [2,4] give error 2 and width 2, with the
                        // reference outside and the prediction inside.
                        bool inside = false;
                        if (refAtomCount >= l && refAtomCount <= u)
                        {
                            inside = true;
                        }
                        // Any listed feature outside its training range marks the row as out of
                        // sample.
                        bool insample = InSamplePrediction(fields, features2Index, features, minMaxDict);
                        int predError = Math.Abs(refAtomCount - predAtomCount);
                        bool insideLocal = false;
                        if (predAtomCount >= l && predAtomCount <= u)
                        {
                            insideLocal = true;
                        }

                        fileOut.Write(line + "\t" + _unnormCenterMass + "\t" + _unnormPredictionFeature + "\t" + predAtomCount + "\t" + predError + "\t" + l + "\t" + u + "\t" + outLine + "\t" + intervalWidth + "\t" + insample + "\t" + inside + "\t" + insideLocal + "\t" + num);
                        fileOut.Write("\n");
                    }
                }
            }
            fileIn.Close();
            fileOut.Close();

            //also create the new "charge2_element_resolution_PredInterval.txt" files
            StreamWriter interPlot = new StreamWriter(Path.Combine(fileFolder, "charge" + charge + "_" + element + "_" + resolution + "_PredInterval.txt"));
            // This overwrites the interval file for this charge, element and resolution with every
            // predicted count in pi. The header contains letters, so GetPredictionInterval skips
            // it when reading.
            interPlot.WriteLine("Prediction\tLower bound\tUpper bound");
            foreach (int pred in pi.Keys)
            {
                interPlot.WriteLine(pred + "\t" + pi[pred].Item1 + "\t" + pi[pred].Item2);
            }

            interPlot.Close();
        }

        /// <summary>
        /// Collects one column as doubles. A line containing # anywhere counts as a header and sets
        /// the column index, so a header naming featureName must come before the data lines, and a
        /// later header can move the index.
        /// </summary>
        public static List<double> GetAllValuesForOneFeature(string featureName, string featureFilePath)
        {
            List<double> n = new List<double>();

            //regular expression checks
            Regex comment = new Regex(@".*#.*");

            //initialize the index of element count
            int indexElemCount = -1;

            string line = null;

            //open the file
            StreamReader reader = new StreamReader(featureFilePath);

            //read the feature file
            while ((line = reader.ReadLine()) != null)
            {
                Match matchComments = comment.Match(line);
                line = line.Replace("\n", "");
                //split the line by \t
                string[] fields = line.Split('\t');

                //if this is the comment line
                if (matchComments.Success)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].Equals(featureName))
                        {
                            indexElemCount = i;
                        }
                    }
                }
                else
                {
                    n.Add(Convert.ToDouble(fields[indexElemCount]));
                }
            }

            //close the file
            reader.Close();

            return n;
        }

        /// <summary>
        /// Returns true when every listed feature's unnormalized value lies within its dictionary
        /// min and max, compared at 5 decimals; an empty feature list also gives true. Example: max
        /// 2.0 and value 2.000004 round to equal values and still count as inside.
        /// </summary>
        public static bool InSamplePrediction(string[] instanceArray, Dictionary<string, int> features2Index, List<string> features, Dictionary<String, Tuple<double, double>> minMaxDict)
        {
            foreach (string f in features)
            {
                int feaInd = features2Index[f];
                double min = minMaxDict[f].Item1;
                double max = minMaxDict[f].Item2;

                double normFeaVal = Normalization.UnnormalizeOneFeature(f, Convert.ToDouble(instanceArray[feaInd]), minMaxDict);
                double normFeaValRound = Math.Round(normFeaVal, 5);
                double minround = Math.Round(min, 5);
                double maxround = Math.Round(max, 5);
                if ((normFeaValRound.CompareTo(minround) < 0) || (normFeaValRound.CompareTo(maxround) > 0))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Multiplies the two values and rounds to the nearest integer using Math.Round's default
        /// to-even rule, so 5 × 0.5 = 2.5 gives 2 while 3.5 gives 4. Negative products become 0,
        /// and Convert.ToInt32 throws on results outside the int range.
        /// </summary>
        public static int PredictionToAtomCount(double unnormCenterMass, double unnormPredictionFeature)
        {
            int atomCount = Convert.ToInt32(Math.Round(unnormPredictionFeature * unnormCenterMass));

            if (atomCount < 0)
            {
                atomCount = 0;
            }

            return atomCount;
        }
    }
}
