/*
 * Holds the feature values measured for one peptide, both raw and min/max-normalized, and shapes
 * them for the S, O and H element models plus a full set. Callers fill the raw fields, and
 * NormalizeMinMax then scales every feature whose name appears in a dictionary. GetSvmInput* packs
 * the normalized values into model input, while IsValid* and GetString* check and write the
 * matching raw subset. A model's output is mapped back through that element's DenormalizeOutput.
 * For each element, the validity check, text row and input vector must keep the same fields in the
 * same order.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Num.Vector;

namespace MsLib.Peaks
{
    public class RegressionFeatures
    {
        /// <summary>
        /// These are all 27 names NormalizeMinMax looks up, one per feature in GetStringAll. Each
        /// needs a matching case in the private switch, otherwise normalizing throws. Each name
        /// writes its own field, so no result depends on the set's iteration order.
        /// </summary>
        private readonly HashSet<string> featureNames = new HashSet<string>(new string[] {mass_center_pm, stddev_pm, height_pm, skewness_pm, kurtosis_pm,
            mass_center_pmp1, stddev_pmp1, height_pmp1, skewness_pmp1, kurtosis_pmp1, d_mass_center_pmp1, d_stddev_pmp1, d_height_pmp1, d_skewness_pmp1, d_kurtosis_pmp1,
        mass_center_pmp2, stddev_pmp2, height_pmp2, skewness_pmp2, kurtosis_pmp2, d_mass_center_pmp2, d_stddev_pmp2, d_height_pmp2, d_skewness_pmp2, d_kurtosis_pmp2,
        mdf, x2x1});

        /// <summary>
        /// These strings must equal the column headers and min/max dictionary keys exactly,
        /// including spaces and signs.
        /// </summary>
        private const string mass_center_pm = "mass center pm";
        private const string stddev_pm = "stddev pm";
        private const string height_pm = "height pm";
        private const string skewness_pm = "skewness pm";
        private const string kurtosis_pm = "kurtosis pm";
        private const string mass_center_pmp1 = "mass center pm+1";
        private const string stddev_pmp1 = "stddev pm+1";
        private const string height_pmp1 = "height pm+1";
        private const string skewness_pmp1 = "skewness pm+1";
        private const string kurtosis_pmp1 = "kurtosis pm+1";
        /// <summary>
        /// The "D ... pmpm+1" names are used as they stand, and they map to the dMassPm1 family of
        /// fields.
        /// </summary>
        private const string d_mass_center_pmp1 = "D mass center pmpm+1";
        private const string d_stddev_pmp1 = "D stddev pmpm+1";
        private const string d_height_pmp1 = "D height pmpm+1";
        private const string d_skewness_pmp1 = "D skewness pmpm+1";
        private const string d_kurtosis_pmp1 = "D kurtosis pmpm+1";
        private const string mass_center_pmp2 = "mass center pm+2";
        private const string stddev_pmp2 = "stddev pm+2";
        private const string height_pmp2 = "height pm+2";
        private const string skewness_pmp2 = "skewness pm+2";
        private const string kurtosis_pmp2 = "kurtosis pm+2";
        private const string d_mass_center_pmp2 = "D mass center pmpm+2";
        private const string d_stddev_pmp2 = "D stddev pmpm+2";
        private const string d_height_pmp2 = "D height pmpm+2";
        private const string d_skewness_pmp2 = "D skewness pmpm+2";
        private const string d_kurtosis_pmp2 = "D kurtosis pmpm+2";
        private const string mdf = "MDF";
        private const string x2x1 = "X+2/X+1";
        /// <summary>
        /// Raw values set by callers. Of the two mass centers, the validity checks, text rows and
        /// input vectors use centerMassPmRounded, while centerMassPm is only normalized.
        /// </summary>
        public double centerMassPm;
        public double centerMassPmRounded;
        public double stddevPm;
        public float heightPm;
        public double skewnessPm;
        public double kurtosisPm;
        public double massDeficitFeature;
        public int centerIndPm2;
        public int maxIndPm2;
        public int npointsPm2;
        /// <summary>
        /// The pm+2 raw values are read by the S, O and full sets.
        /// </summary>
        public double centerMassPm2;
        public double stddevPm2;
        public float heightPm2;
        public double skewnessPm2;
        public double kurtosisPm2;
        public double factorProportion; // x2x1
        public double dMassPm2;
        public double dStddevPm2;
        public float dHeightPm2;
        public double dSkewnessPm2;
        public double dKurtosisPm2;
        /// <summary>
        /// The pm+1 raw values are never read by the S and H sets.
        /// </summary>
        public double centerMassPm1;
        public double stddevPm1;
        public float heightPm1;
        public double skewnessPm1;
        public double kurtosisPm1;
        public double dMassPm1;
        public double dStddevPm1;
        public float dHeightPm1;
        public double dSkewnessPm1;
        public double dKurtosisPm1;

        // normalized
        public double centerMassPmNorm;
        /// <summary>
        /// The normalized fields are written only by NormalizeMinMax. A feature whose name is
        /// missing from the dictionary keeps its earlier value, which is 0 on a fresh object.
        /// </summary>
        public double centerMassPmRoundedNorm;
        public double stddevPmNorm;
        public float heightPmNorm;
        public double skewnessPmNorm;
        public double kurtosisPmNorm;
        public double massDeficitFeatureNorm;
        public int centerIndPm2Norm;
        public int maxIndPm2Norm;
        public int npointsPm2Norm;
        public double centerMassPm2Norm;
        public double stddevPm2Norm;
        public float heightPm2Norm;
        public double skewnessPm2Norm;
        public double kurtosisPm2Norm;
        public double factorProportionNorm;
        public double dMassPm2Norm;
        public double dStddevPm2Norm;
        public float dHeightPm2Norm;
        public double dSkewnessPm2Norm;
        public double dKurtosisPm2Norm;
        public double centerMassPm1Norm;
        public double stddevPm1Norm;
        public float heightPm1Norm;
        public double skewnessPm1Norm;
        public double kurtosisPm1Norm;
        public double dMassPm1Norm;
        public double dStddevPm1Norm;
        public float dHeightPm1Norm;
        public double dSkewnessPm1Norm;
        public double dKurtosisPm1Norm;

        /// <summary>
        /// True when none of the 17 raw values written by GetStringS and packed by GetSvmInputS is
        /// NaN. Infinities still pass, and NaN in any pm+1 field does not fail it.
        /// </summary>
        public bool IsValidS()
        {
            return
                !(double.IsNaN(centerMassPmRounded))
                && !double.IsNaN(stddevPm)
                && !(float.IsNaN(heightPm))
                && !double.IsNaN(skewnessPm)
                && !double.IsNaN(kurtosisPm)
                && !double.IsNaN(centerMassPm2)
                && !double.IsNaN(stddevPm2)
                && !(float.IsNaN(heightPm2))
                && !double.IsNaN(skewnessPm2)
                && !double.IsNaN(kurtosisPm2)
                && !double.IsNaN(dMassPm2)
                && !double.IsNaN(dStddevPm2)
                && !(float.IsNaN(dHeightPm2))
                && !double.IsNaN(dSkewnessPm2)
                && !double.IsNaN(dKurtosisPm2)
                && !double.IsNaN(massDeficitFeature)
                && !double.IsNaN(factorProportion);
        }

        /// <summary>
        /// Covers the 22 values of GetStringO. In the pm+1 group, center and stddev are the plain
        /// values while height, skewness and kurtosis are the D values.
        /// </summary>
        public bool IsValidO()
        {
            return
                 !(double.IsNaN(centerMassPmRounded))
                && !double.IsNaN(stddevPm)
                && !(float.IsNaN(heightPm))
                && !double.IsNaN(skewnessPm)
                && !double.IsNaN(kurtosisPm)
                && !double.IsNaN(centerMassPm1)
                && !double.IsNaN(stddevPm1)
                && !(float.IsNaN(dHeightPm1))
                && !double.IsNaN(dSkewnessPm1)
                && !double.IsNaN(dKurtosisPm1)
                && !double.IsNaN(centerMassPm2)
                && !double.IsNaN(stddevPm2)
                && !(float.IsNaN(heightPm2))
                && !double.IsNaN(skewnessPm2)
                && !double.IsNaN(kurtosisPm2)
                && !double.IsNaN(dMassPm2)
                && !double.IsNaN(dStddevPm2)
                && !(float.IsNaN(dHeightPm2))
                && !double.IsNaN(dSkewnessPm2)
                && !double.IsNaN(dKurtosisPm2)
                && !double.IsNaN(massDeficitFeature)
                && !double.IsNaN(factorProportion);
        }

        /// <summary>
        /// The H set is only the rounded mass center and the mass deficit feature, matching
        /// GetStringH and GetSvmInputH.
        /// </summary>
        public bool IsValidH()
        {
            return
                 !(double.IsNaN(centerMassPmRounded))
                && !double.IsNaN(massDeficitFeature);
        }

        /// <summary>
        /// Checks all 27 features, the same ones in the same order as GetStringAll.
        /// </summary>
        public bool IsValidAll()
        {
            return
                 !(double.IsNaN(centerMassPmRounded))
                && !double.IsNaN(stddevPm)
                && !(float.IsNaN(heightPm))
                && !double.IsNaN(skewnessPm)
                && !double.IsNaN(kurtosisPm)
                && !double.IsNaN(centerMassPm1)
                && !double.IsNaN(stddevPm1)
                && !(float.IsNaN(heightPm1))
                && !double.IsNaN(skewnessPm1)
                && !double.IsNaN(kurtosisPm1)
                && !double.IsNaN(dMassPm1)
                && !double.IsNaN(dStddevPm1)
                && !(float.IsNaN(dHeightPm1))
                && !double.IsNaN(dSkewnessPm1)
                && !double.IsNaN(dKurtosisPm1)
                && !double.IsNaN(centerMassPm2)
                && !double.IsNaN(stddevPm2)
                && !(float.IsNaN(heightPm2))
                && !double.IsNaN(skewnessPm2)
                && !double.IsNaN(kurtosisPm2)
                && !double.IsNaN(dMassPm2)
                && !double.IsNaN(dStddevPm2)
                && !(float.IsNaN(dHeightPm2))
                && !double.IsNaN(dSkewnessPm2)
                && !double.IsNaN(dKurtosisPm2)
                && !double.IsNaN(massDeficitFeature)
                && !double.IsNaN(factorProportion);
        }

        public string GetStringS(string sequence, string atomicComposition, int charge, int scanNumber)
        {
            return sequence + '\t' + atomicComposition + '\t' + charge + '\t' + scanNumber + '\t'
                + centerMassPmRounded + '\t' + stddevPm + '\t' + heightPm + '\t' + skewnessPm + '\t' + kurtosisPm + '\t'
                + centerMassPm2 + '\t' + stddevPm2 + '\t' + heightPm2 + '\t' + skewnessPm2 + '\t' + kurtosisPm2 + '\t'
                + dMassPm2 + '\t' + dStddevPm2 + '\t' + dHeightPm2 + '\t' + dSkewnessPm2 + '\t' + dKurtosisPm2 + '\t'
                + massDeficitFeature + '\t' + factorProportion + '\t';
        }

        public string GetStringO(string sequence, string atomicComposition, int charge, int scanNumber)
        {
            return sequence + '\t' + atomicComposition + '\t' + charge + '\t' + scanNumber + '\t'
                + centerMassPmRounded + '\t' + stddevPm + '\t' + heightPm + '\t' + skewnessPm + '\t' + kurtosisPm + '\t'
                + centerMassPm1 + '\t' + stddevPm1 + '\t' + dHeightPm1 + '\t' + dSkewnessPm1 + '\t' + dKurtosisPm1 + '\t'
                + centerMassPm2 + '\t' + stddevPm2 + '\t' + heightPm2 + '\t' + skewnessPm2 + '\t' + kurtosisPm2 + '\t'
                + dMassPm2 + '\t' + dStddevPm2 + '\t' + dHeightPm2 + '\t' + dSkewnessPm2 + '\t' + dKurtosisPm2 + '\t'
                + massDeficitFeature + '\t' + factorProportion + '\t';
        }

        /// <summary>
        /// Only six fields, and the trailing tab is kept as in the other layouts.
        /// </summary>
        public string GetStringH(string sequence, string atomicComposition, int charge, int scanNumber)
        {
            return sequence + '\t' + atomicComposition + '\t' + charge + '\t' + scanNumber + '\t'
                + centerMassPmRounded + '\t' + massDeficitFeature + '\t';
        }

        /// <summary>
        /// Values are grouped pm, pm+1, D pm+1, pm+2 and D pm+2, then MDF and X+2/X+1, matching the
        /// declaration order of featureNames.
        /// </summary>
        public string GetStringAll(string sequence, string atomicComposition, int charge, int scanNumber)
        {
            return sequence + '\t' + atomicComposition + '\t' + charge + '\t' + scanNumber + '\t'
                + centerMassPmRounded + '\t' + stddevPm + '\t' + heightPm + '\t' + skewnessPm + '\t' + kurtosisPm + '\t'
                + centerMassPm1 + '\t' + stddevPm1 + '\t' + heightPm1 + '\t' + skewnessPm1 + '\t' + kurtosisPm1 + '\t'
                + dMassPm1 + '\t' + dStddevPm1 + '\t' + dHeightPm1 + '\t' + dSkewnessPm1 + '\t' + dKurtosisPm1 + '\t'
                + centerMassPm2 + '\t' + stddevPm2 + '\t' + heightPm2 + '\t' + skewnessPm2 + '\t' + kurtosisPm2 + '\t'
                + dMassPm2 + '\t' + dStddevPm2 + '\t' + dHeightPm2 + '\t' + dSkewnessPm2 + '\t' + dKurtosisPm2 + '\t'
                + massDeficitFeature + '\t' + factorProportion + '\t';
        }

        /// <summary>
        /// Holds the normalized counterparts of the GetStringS values in the same order.
        /// NormalizeMinMax must run first, or the entries hold earlier values (0 on a fresh
        /// object). Float heights widen to double here.
        /// </summary>
        public BaseVector GetSvmInputS()
        {
            return new DoubleArrayVector(new double[]
            {
                centerMassPmRoundedNorm,
                stddevPmNorm,
                heightPmNorm,
                skewnessPmNorm,
                kurtosisPmNorm,
                centerMassPm2Norm,
                stddevPm2Norm,
                heightPm2Norm,
                skewnessPm2Norm,
                kurtosisPm2Norm,
                dMassPm2Norm,
                dStddevPm2Norm,
                dHeightPm2Norm,
                dSkewnessPm2Norm,
                dKurtosisPm2Norm,
                massDeficitFeatureNorm,
                factorProportionNorm
            });
        }

        /// <summary>
        /// The same features in the same order as GetStringO, the oxygen rows the model was trained on.
        /// </summary>
        public BaseVector GetSvmInputO()
        {
            // The pm+1 group here uses dHeightPm1Norm, dSkewnessPm1Norm and dKurtosisPm1Norm,
            // which NormalizeMinMax fills from the "D ... pmpm+1" keys.
            return new DoubleArrayVector(new double[]
            {
                centerMassPmRoundedNorm,
                stddevPmNorm,
                heightPmNorm,
                skewnessPmNorm,
                kurtosisPmNorm,
                centerMassPm1Norm,
                stddevPm1Norm,
                dHeightPm1Norm,
                dSkewnessPm1Norm,
                dKurtosisPm1Norm,
                centerMassPm2Norm,
                stddevPm2Norm,
                heightPm2Norm,
                skewnessPm2Norm,
                kurtosisPm2Norm,
                dMassPm2Norm,
                dStddevPm2Norm,
                dHeightPm2Norm,
                dSkewnessPm2Norm,
                dKurtosisPm2Norm,
                massDeficitFeatureNorm,
                factorProportionNorm
            });
        }

        /// <summary>
        /// Builds the two inputs for the H model, the rounded mass center and the mass deficit,
        /// both normalized.
        /// </summary>
        public BaseVector GetSvmInputH()
        {
            return new DoubleArrayVector(new double[]
            {
                centerMassPmRoundedNorm,
                massDeficitFeatureNorm
            });
        }

        /// <summary>
        /// Walks featureNames and scales only those present in dict. Extra keys such as "#S/mass
        /// center pm" are ignored, so one dictionary can also serve the DenormalizeOutput methods.
        /// </summary>
        public void NormalizeMinMax(Dictionary<string, Tuple<double, double>> dict)
        {
            foreach (string name in featureNames)
            {
                // A name absent from dict leaves its normalized field untouched rather than
                // zeroing it, so a reused object can carry a value from an earlier dictionary.
                if (dict.ContainsKey(name))
                {
                    Tuple<double, double> minMax = dict[name];
                    // Item1 is the minimum and Item2 the maximum.
                    NormalizeMinMax(minMax.Item1, minMax.Item2, name);
                }
            }
        }

        /// <summary>
        /// Scales with (value − min) / (max − min); for example, min 1000, max 3000 and value 1500
        /// give 0.25. Values outside the range fall below 0 or above 1, and a max equal to min
        /// yields infinity or NaN rather than an exception.
        /// </summary>
        private void NormalizeMinMax(double min, double max, string name)
        {
            switch (name)
            {
                case mass_center_pm:
                    // The mass center and its rounded form share the same min and max.
                    centerMassPmNorm = (centerMassPm - min) / (max - min);
                    centerMassPmRoundedNorm = (centerMassPmRounded - min) / (max - min);
                    break;
                case stddev_pm:
                    stddevPmNorm = (stddevPm - min) / (max - min);
                    break;
                case height_pm:
                    // Height features are floats, so the double result is cast back and loses
                    // precision.
                    heightPmNorm = (float)((heightPm - min) / (max - min));
                    break;
                case skewness_pm:
                    skewnessPmNorm = (skewnessPm - min) / (max - min);
                    break;
                case kurtosis_pm:
                    kurtosisPmNorm = (kurtosisPm - min) / (max - min);
                    break;
                case mass_center_pmp1:
                    centerMassPm1Norm = (centerMassPm1 - min) / (max - min);
                    break;
                case stddev_pmp1:
                    stddevPm1Norm = (stddevPm1 - min) / (max - min);
                    break;
                case height_pmp1:
                    heightPm1Norm = (float)((heightPm1 - min) / (max - min));
                    break;
                case skewness_pmp1:
                    skewnessPm1Norm = (skewnessPm1 - min) / (max - min);
                    break;
                case kurtosis_pmp1:
                    kurtosisPm1Norm = (kurtosisPm1 - min) / (max - min);
                    break;
                case d_mass_center_pmp1:
                    dMassPm1Norm = (dMassPm1 - min) / (max - min);
                    break;
                case d_stddev_pmp1:
                    dStddevPm1Norm = (dStddevPm1 - min) / (max - min);
                    break;
                case d_height_pmp1:
                    dHeightPm1Norm = (float)((dHeightPm1 - min) / (max - min));
                    break;
                case d_skewness_pmp1:
                    dSkewnessPm1Norm = (dSkewnessPm1 - min) / (max - min);
                    break;
                case d_kurtosis_pmp1:
                    dKurtosisPm1Norm = (dKurtosisPm1 - min) / (max - min);
                    break;
                case mass_center_pmp2:
                    centerMassPm2Norm = (centerMassPm2 - min) / (max - min);
                    break;
                case stddev_pmp2:
                    stddevPm2Norm = (stddevPm2 - min) / (max - min);
                    break;
                case height_pmp2:
                    heightPm2Norm = (float)((heightPm2 - min) / (max - min));
                    break;
                case skewness_pmp2:
                    skewnessPm2Norm = (skewnessPm2 - min) / (max - min);
                    break;
                case kurtosis_pmp2:
                    kurtosisPm2Norm = (kurtosisPm2 - min) / (max - min);
                    break;
                case d_mass_center_pmp2:
                    dMassPm2Norm = (dMassPm2 - min) / (max - min);
                    break;
                case d_stddev_pmp2:
                    dStddevPm2Norm = (dStddevPm2 - min) / (max - min);
                    break;
                case d_height_pmp2:
                    dHeightPm2Norm = (float)((dHeightPm2 - min) / (max - min));
                    break;
                case d_skewness_pmp2:
                    dSkewnessPm2Norm = (dSkewnessPm2 - min) / (max - min);
                    break;
                case d_kurtosis_pmp2:
                    dKurtosisPm2Norm = (dKurtosisPm2 - min) / (max - min);
                    break;
                case mdf:
                    massDeficitFeatureNorm = (massDeficitFeature - min) / (max - min);
                    break;
                case x2x1:
                    // factorProportion is normalized under the "X+2/X+1" key.
                    factorProportionNorm = (factorProportion - min) / (max - min);
                    break;
                // This is reachable only by a name in featureNames that has no case here.
                default:
                    throw new Exception("Never get here: " + name);
            }
        }

        /// <summary>
        /// Inverts the min/max scaling using the element's mass center range; for example, output
        /// 0.25 with min 1000 and max 3000 gives 1500. A missing key throws KeyNotFoundException.
        /// </summary>
        public float DenormalizeOutputS(float yS, Dictionary<string, Tuple<double, double>> dictionary)
        {
            Tuple<double, double> minMax = dictionary["#S/mass center pm"];
            double min = minMax.Item1;
            double max = minMax.Item2;
            return (float)(yS * (max - min) + min);
        }

        /// <summary>
        /// Applies the same inverse as DenormalizeOutputS using the "#O/mass center pm" range; the
        /// parameter keeps the yS name.
        /// </summary>
        public float DenormalizeOutputO(float yS, Dictionary<string, Tuple<double, double>> dictionary)
        {
            Tuple<double, double> minMax = dictionary["#O/mass center pm"];
            double min = minMax.Item1;
            double max = minMax.Item2;
            return (float)(yS * (max - min) + min);
        }

        /// <summary>
        /// Applies the same inverse for H using the "#H/mass center pm" range.
        /// </summary>
        public float DenormalizeOutputH(float yS, Dictionary<string, Tuple<double, double>> dictionary)
        {
            Tuple<double, double> minMax = dictionary["#H/mass center pm"];
            double min = minMax.Item1;
            double max = minMax.Item2;
            return (float)(yS * (max - min) + min);
        }
    }
}
