/*
 * Turns the mass errors listed for one raw file into smooth correction curves and stores them in
 * that file's peak list as calibration. FirstSearchRecalibration reads the error list and pairs
 * each entry with retention time, m/z, intensity and, for tims runs, ion mobility. It drops
 * repeated points, thins the rest to 7500 and optionally removes a mobility trend. It then calls
 * Recalibration2D or Recalibration3D, which fit curves, drop outliers, refit and pass the results
 * to the Set...Calibration helpers. NeuCode runs and runs with fewer than 10 usable points get
 * zero corrections through WriteEmptyCalibration; both paths end by writing the calibration and
 * disposing the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Basic;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using BaseLibS.Mol;
using MsLib.Raw;

namespace MaxQuantPLibS.Matching
{
    public static class Recalibration
    {
        /// <summary>
        /// fileIndex selects the entry in the parameter file's FilePaths and its group settings.
        /// recal.txt is read line by line as tab-separated values: mass error, neutral mass and an
        /// index into the peak list.
        /// </summary>
        public static void FirstSearchRecalibration(int fileIndex, string combinedFolder, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string filePath = mqpar.FilePaths[fileIndex];
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            bool recalibrationInPpm = groupParams.recalibrationInPpm;
            IntensityDetermination intensityDetermination = groupParams.intensityDetermination;
            double centroidMatchTol = groupParams.centroidMatchTol;
            bool intensityDependentCalibration = groupParams.intensityDependentCalibration;
            // The tims flag decides three things: which run type is opened, whether mobilities are
            // collected, and whether a mobility-dependent correction is fitted before the time and
            // m/z fits.
            bool tims = Equals(groupParams.lcmsRunType, LcmsRunTypes.timsDda);

            GenericRun run = tims ? new TimsRun(filePath) : new Run(filePath);
            GenericRunLayer posLayer = run.GetPosLayerGeneric();
            GenericPeakListLayer peakList = posLayer.GenericPeakListLayer;
            if (Equals(groupParams.lcmsRunType, LcmsRunTypes.neuCode))
            {
                WriteEmptyCalibration(run, peakList, recalibrationInPpm, intensityDetermination, tims);
                return;
            }
            bool boxCar = Equals(groupParams.lcmsRunType, LcmsRunTypes.boxCar);
            List<double> dmL = new List<double>();
            List<double> rtL = new List<double>();
            List<double> mzL = new List<double>();
            List<double> intenL = new List<double>();
            List<double> mobL = new List<double>();
            // The feature folder is the file path with its extension cut off, so "data/a.raw"
            // gives "data/a/p0/recal.txt".
            string featureFolder = filePath.Substring(0, filePath.LastIndexOf('.'));
            string p0Folder = featureFolder + Path.DirectorySeparatorChar + "p0";
            StreamReader sr = new StreamReader(Path.Combine(p0Folder, "recal.txt"));
            string line;
            // Points are keyed by the exact (error, time, m/z) triple, so an entry repeated in the
            // file counts once and does not weight the fit.
            HashSet<Tuple<double, double, double>> added = new HashSet<Tuple<double, double, double>>();
            while ((line = sr.ReadLine()) != null)
            {
                string[] e = line.Split('\t');
                double dm = Parser.Double(e[0]);
                double mass = Parser.Double(e[1]);
                int index = int.Parse(e[2]);
                // Entries whose retention time comes back NaN are skipped. The m/z is rebuilt from
                // the neutral mass, e.g. mass 1000 at charge 2 gives 500 plus one proton mass.
                double rt = peakList.GetRt(index, out int charge, out double intensity, out double mobility);
                double mz = mass / charge + Molecule.massProton;
                if (!double.IsNaN(rt))
                {
                    Tuple<double, double, double> key = new Tuple<double, double, double>(dm, rt, mz);
                    if (!added.Contains(key))
                    {
                        dmL.Add(dm);
                        rtL.Add(rt);
                        mzL.Add(mz);
                        added.Add(key);
                        if (intensityDependentCalibration)
                        {
                            // The intensity feature is 1/ln(intensity), so brighter peaks get
                            // smaller values, e.g. intensity e^10 gives 0.1. Intensity 1 gives
                            // infinity and negative intensity gives NaN; both become 0.
                            double val = 1/Math.Log(intensity);
                            if (double.IsNaN(val) || double.IsInfinity(val))
                            {
                                val = 0;
                            }
                            intenL.Add(val);
                        }
                        if (tims)
                        {
                            mobL.Add(mobility);
                        }
                    }
                }
            }
            // inten0 and mob0 stay empty unless their flags are set, so they line up with dm0
            // index by index only when they are used.
            double[] dm0 = dmL.ToArray();
            double[] rt0 = rtL.ToArray();
            double[] mz0 = mzL.ToArray();
            double[] inten0 = intenL.ToArray();
            double[] mob0 = mobL.ToArray();
            bool reduced = false;
            double[] dmRed;
            double[] rtRed;
            double[] mzRed;
            double[] intenRed;
            double[] mobRed;
            // Above 7500 points the fits run on an evenly spaced subset. The reduced flag tells
            // the fit functions to apply the result to the full dm0/rt0/mz0 set afterwards.
            if (dm0.Length > 7500)
            {
                Reduce(7500, dmL, rtL, mzL, inten0, mob0, out dmRed, out rtRed, out mzRed, out intenRed, out mobRed,
                    intensityDependentCalibration, tims);
                reduced = true;
            }
            else
            {
                dmRed = dm0;
                rtRed = rt0;
                mzRed = mz0;
                intenRed = inten0;
                mobRed = mob0;
            }
            // Fewer than 10 points are too few to fit, so zero corrections are stored instead.
            if (dmRed.Length < 10)
            {
                WriteEmptyCalibration(run, peakList, recalibrationInPpm, intensityDetermination, tims);
                return;
            }
            // A mobility trend is taken as a running median of window 70 over the errors sorted by
            // mobility. Its negation is stored in the peak list, and the trend is subtracted from
            // the errors before the later fits.
            if (tims)
            {
                int[] order = mobRed.Order();
                double[] mobSorted = mobRed.SubArray(order);
                double[] dmSorted = dmRed.SubArray(order);
                double[] dmSmoothed = dmSorted.SmoothMedian(70);
                LinearInterpolator li = new LinearInterpolator(mobSorted, dmSmoothed);
                SetMobDepCalibration(li.Minus(), peakList);
                for (int i = 0; i < dmRed.Length; i++)
                {
                    dmRed[i] -= li.Get(mobRed[i]);
                }
                // Without reduction, dmRed and dm0 are the same array and have already been
                // corrected in the loop above. Subtracting again here would apply the trend twice.
                if (reduced)
                {
                    for (int i = 0; i < dm0.Length; i++)
                    {
                        dm0[i] -= li.Get(mob0[i]);
                    }
                }
            }
            // Box-car runs use wider knot spacing (0.9 in time and 90 in m/z, against 0.1 and 10)
            // and a larger iteration limit.
            double dx = boxCar ? 0.9 : 0.1;
            double dy = boxCar ? 90 : 10;
            double[] xv = GetVals(rtRed, 25, dx);
            double[] yv = GetVals(mzRed, 25, dy);
            int nx = xv.Length;
            int ny = yv.Length;
            int maxCount = boxCar ? 100000 : 1000;
            if (intensityDependentCalibration)
            {
                // 25, 10 and 25 are the knot strides for the time grid of the main fit, the time
                // grid of the full-set refit and the m/z grid.
                Recalibration3D(rtRed, mzRed, intenRed, dmRed, centroidMatchTol, dm0, rt0, mz0, inten0, posLayer, reduced, true,
                    peakList, recalibrationInPpm, 25, 10, 25, dx, dy, xv, yv, nx,
                    ny, intensityDetermination, maxCount);
            }
            else
            {
                Recalibration2D(rtRed, mzRed, dmRed, centroidMatchTol, dm0, rt0, mz0, posLayer, reduced, true, peakList,
                    recalibrationInPpm, 25, 10, 25, dx, dy, xv, yv, nx, ny, intensityDetermination, maxCount);
            }
            peakList.WriteCalibration();
            run.DeepDispose();
        }

        /// <summary>
        /// Empty arrays make SetTimeDepCalibration store an all-zero per-scan correction without
        /// changing masses. The m/z spline is built from no points, and the intensity and mobility
        /// corrections get LinearInterpolator(0).
        /// </summary>
        private static void WriteEmptyCalibration(GenericRun run, GenericPeakListLayer peakList, bool isPpm, 
            IntensityDetermination idet, bool isTims)
        {
            RawFileLayer rawFile = run.GetPosLayerGeneric().RawFileLayer;
            SetTimeDepCalibration(new double[0], new double[0], rawFile, peakList, isPpm, idet);
            SetMzDepCalibration(new double[0], new double[0], rawFile, peakList);
            SetIntensityDepCalibration(new LinearInterpolator(0), peakList);
            if (isTims)
            {
                SetMobDepCalibration(new LinearInterpolator(0), peakList);
            }
            peakList.WriteCalibration();
            run.DeepDispose();
        }

        /// <summary>
        /// First fits the error against time, m/z and intensity together. Points whose residual is
        /// at least tol are then dropped, and the knot grids are rebuilt from the survivors. The
        /// intensity curve t3 is subtracted, and time and m/z are refitted. When the data were
        /// reduced, the resulting curves are applied to the full point set, which is cleaned again,
        /// and the time curve is refitted on it.
        /// </summary>
        private static void Recalibration3D(double[] rtReduced, double[] mzReduced, double[] intenReduced,
            double[] dmReduced, double tol, double[] dm, double[] rt, IList<double> mz, IList<double> inten,
            GenericRunLayer posLayer, bool reduced, bool fineRecalibration,
            GenericPeakListLayer peakList, bool isPpm, int lenx, int lenx2, int leny, double dx, double dy,
            double[] xv, double[] yv, int nx, int ny, IntensityDetermination intensityDetermination, int maxCount)
        {
            double[] initParams = InitParams3D(nx, ny, 2);
            RecalibrationFit.SmoothCurves3D(rtReduced, mzReduced, intenReduced, dmReduced,
                out double[] s1, out double[] s2, out double[] s3, out LinearInterpolator t1, out 
                LinearInterpolator t2, out LinearInterpolator t3, xv, yv, initParams, 2, maxCount);
            List<int> keep = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // The residual is the error minus all three fitted components; e.g. error 3.0 with
                // components 1.0, 0.5 and 0.4 leaves 1.1, which is kept only if tol is above 1.1.
                if (Math.Abs(dmReduced[i] - s2[i] - s1[i] - s3[i]) < tol)
                {
                    keep.Add(i);
                }
            }
            dmReduced = dmReduced.SubArray(keep);
            rtReduced = rtReduced.SubArray(keep);
            intenReduced = intenReduced.SubArray(keep);
            mzReduced = mzReduced.SubArray(keep);

            xv = GetVals(rtReduced, lenx, dx);
            yv = GetVals(mzReduced, leny, dy);
            nx = xv.Length;
            ny = yv.Length;
            initParams = InitParams2D(nx, ny);
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // The intensity part is taken out before the 2D fit, so u1 and u2 describe time
                // and m/z alone; t3 is stored separately at the end.
                dmReduced[i] -= t3.Get(intenReduced[i]);
            }

            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, 
                dmReduced, out double[] u1, out double[] u2, out LinearInterpolator u3, out LinearInterpolator u4, xv, yv, initParams, maxCount);

            RawFileLayer rawFile = posLayer.RawFileLayer;
            if (reduced && fineRecalibration)
            {
                for (int i = 0; i < dm.Length; i++)
                {
                    // This writes into the caller's dm0 array in place, removing the fitted time,
                    // m/z and intensity terms from every point.
                    dm[i] -= u3.Get(rt[i]) + u4.Get(mz[i]) + t3.Get(inten[i]);
                }
                List<int> keep2 = new List<int>();
                for (int i = 0; i < dm.Length; i++)
                {
                    if (Math.Abs(dm[i]) < tol)
                    {
                        keep2.Add(i);
                    }
                }
                dm = dm.SubArray(keep2);
                rt = rt.SubArray(keep2);
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;
                initParams = InitParams1D(nx);
                RecalibrationFit.SmoothCurves1D(rt, dm, out double[] nc, out LinearInterpolator res1D, xv, initParams, maxCount);
                // nc is the leftover time trend at the kept points. Adding the main time curve
                // back gives the total time correction for each of those retention times.
                for (int i = 0; i < nc.Length; i++)
                {
                    nc[i] += u3.Get(rt[i]);
                }
                SetTimeDepCalibration(rt, nc, rawFile, peakList, isPpm, intensityDetermination);
            }
            else
            {
                // Without reduction, the per-point time components of the second fit serve as the
                // time correction directly.
                SetTimeDepCalibration(rtReduced, u1, rawFile, peakList, isPpm, intensityDetermination);
            }
            SetMzDepCalibration(mzReduced, u2, rawFile, peakList);
            SetIntensityDepCalibration(t3, peakList);
        }

        /// <summary>
        /// Same scheme as Recalibration3D without intensity. The first 2D fit only serves to find
        /// outliers beyond tol, and the second fit on the survivors supplies the curves that are
        /// stored. The intensity correction is set to LinearInterpolator(0).
        /// </summary>
        private static void Recalibration2D(double[] rtReduced, double[] mzReduced, double[] dmReduced,
            double tol, double[] dm, double[] rt, IList<double> mz,
            GenericRunLayer posLayer, bool reduced, bool fineRecalibration,
            GenericPeakListLayer peakList, bool isPpm, int lenx, int lenx2, int leny, double dx, double dy,
            double[] xv, double[] yv, int nx, int ny, IntensityDetermination intensityDetermination, int maxCount)
        {
            double[] initParams = InitParams2D(nx, ny);
            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced,
                out double[] ta1, out double[] ta2, out LinearInterpolator a3, out LinearInterpolator a4, xv, yv, initParams, maxCount);
            List<int> keep = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                if (Math.Abs(dmReduced[i] - ta2[i] - ta1[i]) < tol)
                {
                    keep.Add(i);
                }
            }
            dmReduced = dmReduced.SubArray(keep);
            rtReduced = rtReduced.SubArray(keep);
            mzReduced = mzReduced.SubArray(keep);

            xv = GetVals(rtReduced, lenx, dx);
            yv = GetVals(mzReduced, leny, dy);
            nx = xv.Length;
            ny = yv.Length;
            initParams = InitParams2D(nx, ny);
            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced,
                out double[] u1, out double[] u2, out LinearInterpolator u3, out LinearInterpolator u4, xv, yv, initParams, maxCount);

            RawFileLayer rawFile = posLayer.RawFileLayer;
            if (reduced && fineRecalibration)
            {
                // Modifies the caller's dm0 array in place, leaving each point's residual after
                // the time and m/z curves.
                for (int i = 0; i < dm.Length; i++)
                {
                    dm[i] -= u3.Get(rt[i]) + u4.Get(mz[i]);
                }
                List<int> keep2 = new List<int>();
                for (int i = 0; i < dm.Length; i++)
                {
                    if (Math.Abs(dm[i]) < tol)
                    {
                        keep2.Add(i);
                    }
                }
                dm = dm.SubArray(keep2);
                rt = rt.SubArray(keep2);
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;
                initParams = InitParams1D(nx);
                RecalibrationFit.SmoothCurves1D(rt, dm, out double[] nc, out LinearInterpolator res1D, xv, initParams, maxCount);
                for (int i = 0; i < nc.Length; i++)
                {
                    nc[i] += u3.Get(rt[i]);
                }
                SetTimeDepCalibration(rt, nc, rawFile, peakList, isPpm, intensityDetermination);
            }
            else
            {
                SetTimeDepCalibration(rtReduced, u1, rawFile, peakList, isPpm, intensityDetermination);
            }
            SetMzDepCalibration(mzReduced, u2, rawFile, peakList);
            SetIntensityDepCalibration(new LinearInterpolator(0), peakList);
        }

        /// <summary>
        /// Picks maxPoints evenly spaced indices in the original order with
        /// round(i/(maxPoints-1)*(n-1)). E.g. n 15000 and maxPoints 7500: i=1 gives index 2 and
        /// i=7499 gives 14999, so the first and last points are always kept. Arrays for unused
        /// features are allocated with length zero.
        /// </summary>
        private static void Reduce(int maxPoints, IList<double> dm1, IList<double> rt1, IList<double> mz1,
            IList<double> intens1, IList<double> ionMob1, out double[] dm, out double[] rt, out double[] mz,
            out double[] intens, out double[] ionMob, bool intensityDependent, bool tims)
        {
            int n = dm1.Count;
            dm = new double[maxPoints];
            rt = new double[maxPoints];
            mz = new double[maxPoints];
            intens = new double[intensityDependent ? maxPoints : 0];
            ionMob = new double[tims ? maxPoints : 0];
            for (int i = 0; i < maxPoints; i++)
            {
                int index = (int)Math.Round(i / (maxPoints - 1.0) * (n - 1));
                dm[i] = dm1[index];
                rt[i] = rt1[index];
                mz[i] = mz1[index];
                if (intensityDependent)
                {
                    intens[i] = intens1[index];
                }
                if (tims)
                {
                    ionMob[i] = ionMob1[index];
                }
            }
        }

        private static void SetIntensityDepCalibration(LinearInterpolator li, GenericPeakListLayer peakList)
        {
            peakList.Recalibrate3(li);
        }
        /// <summary>
        /// The cast requires a PeakListLayerTims; both callers reach this only when the tims flag
        /// is set.
        /// </summary>
        private static void SetMobDepCalibration(LinearInterpolator li, GenericPeakListLayer peakList)
        {
            ((PeakListLayerTims) peakList).Recalibrate4(li);
        }
        /// <summary>
        /// Equal m/z values are merged by the median of their errors. The points are then sorted by
        /// m/z, and the errors are negated so that the spline holds the correction rather than the
        /// error. The spline goes to the peak list together with the MS1 mass range count.
        /// </summary>
        private static void SetMzDepCalibration(double[] mz, double[] dmmz, RawFileLayer rawFile, GenericPeakListLayer peakList)
        {
            RemoveRedundancy(out dmmz, out mz, dmmz, mz);
            int ms1MassRangeCount = rawFile.Ms1MassRangeCount;
            int[] order = mz.Order();
            dmmz = dmmz.SubArray(order);
            mz = mz.SubArray(order);
            for (int i = 0; i < dmmz.Length; i++)
            {
                dmmz[i] = -dmmz[i];
            }

            peakList.Recalibrate2(ms1MassRangeCount, GenericPeakListLayer.GetSpline(mz, dmmz));
        }
        private static void SetTimeDepCalibration(double[] rt, double[] dmrt, RawFileLayer rawFile, GenericPeakListLayer peakList, bool isPpm, IntensityDetermination intensityDetermination)
        {
            // RemoveRedundancy returns its keys in no defined order, so the sort that follows is
            // needed before building the interpolator.
            RemoveRedundancy(out dmrt, out rt, dmrt, rt);
            int[] order = rt.Order();
            dmrt = dmrt.SubArray(order);
            rt = rt.SubArray(order);
            // An interpolator needs at least two points. With zero or one point, an all-zero
            // correction per MS1 scan is stored and masses are left as they are.
            if (dmrt.Length > 1)
            {
                LinearInterpolator li = new LinearInterpolator(rt, dmrt);
                li.FlattenEnds();
                // The time curve is evaluated at the time of each MS1 scan, giving one correction
                // per scan; flattening the ends holds the edge values outside the fitted time
                // range.
                double[] dm = new double[rawFile.Ms1Count];
                for (int i = 0; i < dm.Length; i++)
                {
                    dm[i] = li.Get(rawFile.GetMs1Time(i));
                }
                peakList.SetTimeDependentMassCorrection(dm, isPpm);
                peakList.CorrectMasses(dm, isPpm, intensityDetermination);
            }
            else
            {
                double[] dm = new double[rawFile.Ms1Count];
                peakList.SetTimeDependentMassCorrection(dm, isPpm);
            }
        }
        /// <summary>
        /// Removes redundancy by taking the median of equal values in rt.
        /// </summary>
        internal static void RemoveRedundancy(out double[] dm, out double[] rt, double[] dmIn, double[] rtIn)
        {
            // Matching uses exact double equality. E.g. times {1, 1, 2} with errors {a, b, c} give
            // times {1, 2} and errors {median(a, b), c}.
            Dictionary<double, List<double>> dict = new Dictionary<double, List<double>>();
            for (int i = 0; i < rtIn.Length; i++)
            {
                if (!dict.ContainsKey(rtIn[i]))
                {
                    dict.Add(rtIn[i], new List<double>());
                }
                dict[rtIn[i]].Add(dmIn[i]);
            }
            rt = dict.Keys.ToArray();
            dm = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++)
            {
                dm[i] = dict[rt[i]].Median();
            }
        }
        /// <summary>
        /// Returns nx+ny-1 Gaussian starting values from a fixed seed of 7, so repeated runs start
        /// the fit from identical values. An axis without knots yields an empty array.
        /// </summary>
        private static double[] InitParams2D(int nx, int ny)
        {
            if (nx == 0 || ny == 0)
            {
                return new double[0];
            }
            Random2 r = new Random2(7);
            double[] initParams = new double[nx + ny - 1];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = r.NextGaussian();
            }
            return initParams;
        }
        /// <summary>
        /// Same as InitParams2D with degree extra values for the intensity part of the fit.
        /// </summary>
        private static double[] InitParams3D(int nx, int ny, int degree)
        {
            if (nx == 0 || ny == 0)
            {
                return new double[0];
            }
            Random2 r = new Random2(7);
            double[] initParams = new double[nx + ny - 1 + degree];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = r.NextGaussian();
            }
            return initParams;
        }
        private static double[] InitParams1D(int nx)
        {
            // No empty guard is needed here, since nx of zero already gives an empty array.
            Random2 r = new Random2(7);
            double[] initParams = new double[nx];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = r.NextGaussian();
            }
            return initParams;
        }
        /// <summary>
        /// Builds fit knots from the distinct values. The first value is always a knot. Each later
        /// value becomes one only once more than len values have passed since the previous knot and
        /// it lies more than dx above it. E.g. with len 25, dx 0.1 and values 0.00, 0.01, ..., the
        /// next knot is 0.25.
        /// </summary>
        internal static double[] GetVals(IList<double> x, int len, double dx)
        {
            x = x.UniqueValues();
            if (x.Count == 0)
            {
                return new double[0];
            }
            List<double> v = new List<double>();
            int i = 0;
            v.Add(x[0]);
            foreach (double y in x)
            {
                i++;
                if (i > len && (y - v[v.Count - 1]) > dx)
                {
                    v.Add(y);
                    i = 0;
                }
            }
            // The last chosen knot is replaced by the final value so the grid ends at it. With a
            // single distinct value, this simply removes and re-adds that value.
            v.RemoveAt(v.Count - 1);
            v.Add(x[x.Count - 1]);
            return v.ToArray();
        }
        /// <summary>
        /// Does nothing if the folder already exists.
        /// </summary>
        public static void EnsureFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
