/*
 * Tracks how the time difference between matched query and template peaks drifts over a run, so
 * that callers can build a moving acceptance window from it. Each AddPoint call stores the match
 * and puts its difference into bins one query-time unit wide, counted from the first point. When a
 * new bin begins, the finished bin is summarized into a center and lower and upper widths, and
 * these are exponentially smoothed. A bin with too few points, or a skipped bin, discards all
 * binned statistics and restarts from the current point, but the match list is kept. HasMeans and
 * the Last* properties feed the dynamic time window in RealTimePeakList matching.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Num.Test;

namespace MaxQuantPLibS.Realtime
{
    public class RealTimeExtrapolator
    {
        /// <summary>
        /// Bin width in query-time units, so bin k covers timeStart + k up to timeStart + k + 1.
        /// </summary>
        private const double binsize = 1;
        /// <summary>
        /// A bin must hold at least this many differences before the next bin may start; otherwise
        /// binning restarts.
        /// </summary>
        private const int minBinCount = 20;
        /// <summary>
        /// Multiplier on the smoothed widths in the bound properties and in LastLower and
        /// LastUpper.
        /// </summary>
        private const double nsigmas = 3;
        /// <summary>
        /// Weights given to the newest bin when smoothing: 0.8 for the center and 0.3 for both
        /// widths, so the center follows a shift faster than the widths do.
        /// </summary>
        private const double alphaMean = 0.8, alphaSig = 0.3;

        /// <summary>
        /// NaN means no bin is open; every array property then returns an empty array, and AddPoint
        /// treats the next point as the new start.
        /// </summary>
        private double timeStart = double.NaN;
        /// <summary>
        /// Index of the open bin, which also equals the number of finished bins (center.Count),
        /// because each advance appends exactly one summary.
        /// </summary>
        private int currentBinIndex;
        /// <summary>
        /// Raw differences per bin; only the entry at currentBinIndex is still being filled.
        /// </summary>
        private readonly List<List<double>> timeDiffs = new List<List<double>>();
        /// <summary>
        /// One entry per finished bin: the raw center here and its distances to the lower and upper
        /// values below; each *Sm list holds the smoothed version with the same length.
        /// </summary>
        private readonly List<double> center = new List<double>();
        private readonly List<double> lowerStd = new List<double>();
        private readonly List<double> upperStd = new List<double>();
        private readonly List<double> centerSm = new List<double>();
        private readonly List<double> lowerStdSm = new List<double>();
        private readonly List<double> upperStdSm = new List<double>();
        /// <summary>
        /// Every accepted match, including those from before a restart, because StartNew does not
        /// clear this list.
        /// </summary>
        private readonly List<RealTimePeakMatch> matches = new List<RealTimePeakMatch>();

        public int Count => matches.Count;

        public double[] QueryTimes
        {
            get
            {
                var times = new double[Count];
                for (var i = 0; i < times.Length; i++)
                {
                    times[i] = matches[i].QueryTime;
                }
                return times;
            }
        }

        public double[] TimeDiffs
        {
            get
            {
                var diffs = new double[Count];
                for (var i = 0; i < diffs.Length; i++)
                {
                    diffs[i] = matches[i].TimeDiff;
                }
                return diffs;
            }
        }

        public List<RealTimePeakMatch> Matches => matches;

        public double[] BinTimes
        {
            get
            {
                if (double.IsNaN(timeStart))
                {
                    return new double[0];
                }
                var times = new double[currentBinIndex];
                for (var i = 0; i < times.Length; i++)
                {
                    // Midpoints of the finished bins, aligned with centerSm: with timeStart 10 the
                    // first two are 10.5 and 11.5.
                    times[i] = timeStart + (i + 0.5) * binsize;
                }
                return times;
            }
        }

        public double[] AverageTimeDiffs =>
            (double.IsNaN(timeStart)) ? new double[0] : centerSm.ToArray();

        public double[] UpperTimeDiffs
        {
            get
            {
                if (double.IsNaN(timeStart))
                {
                    return new double[0];
                }
                var ud = new double[center.Count];
                for (var i = 0; i < ud.Length; i++)
                {
                    // Upper bound is the smoothed center plus three smoothed upper widths, e.g.
                    // 0.5 + 3·0.1 = 0.8.
                    ud[i] = centerSm[i] + nsigmas * upperStdSm[i];
                }
                return ud;
            }
        }

        public double[] LowerTimeDiffs
        {
            get
            {
                if (double.IsNaN(timeStart))
                {
                    return new double[0];
                }
                var ld = new double[center.Count];
                for (var i = 0; i < ld.Length; i++)
                {
                    ld[i] = centerSm[i] - nsigmas*lowerStdSm[i];
                }
                return ld;
            }
        }

        /// <summary>
        /// True when at least one bin is finished and time falls in the open bin or the one after
        /// it; a time before the open bin is clamped to it and counts as covered. Example:
        /// timeStart 10 and currentBinIndex 2 give true for 12.4 and 13.9 but false for 14.0.
        /// </summary>
        public bool HasMeans(double time)
        {
            if (center.Count == 0)
            {
                return false;
            }
            var i = (int) Math.Floor((time-timeStart)/binsize);
            i = Math.Max(i, currentBinIndex);
            if (i > currentBinIndex + 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Raw, unsmoothed center of the newest finished bin; it throws when no bin is finished, so
        /// callers check HasMeans first.
        /// </summary>
        public double LastMean {
            get { return center[centerSm.Count - 1]; }
        }

        /// <summary>
        /// Like LastUpper, this is a scaled width and not a bound; callers subtract it from
        /// LastMean.
        /// </summary>
        public double LastLower
        {
            get { return nsigmas*lowerStdSm[lowerStd.Count-1]; }
        }

        public double LastUpper
        {
            get { return nsigmas*upperStdSm[upperStd.Count-1]; }
        }

        public void AddPoint(double queryTime, double templateTime)
        {
            var match = new RealTimePeakMatch(queryTime, templateTime);
            matches.Add(match);

            // The first point after construction or a restart opens bin 0 at its own query time.
            if (double.IsNaN(timeStart))
            {
                timeStart = queryTime;
                timeDiffs.Add(new List<double>());
                timeDiffs[0].Add(match.TimeDiff);
            }
            else
            {           
                // Example: timeStart 10 and queryTime 11.3 give bin 1; a query time earlier than
                // the open bin is clamped and joins the open bin.
                var i = (int)Math.Floor((queryTime - timeStart)/binsize);
                i = Math.Max(i, currentBinIndex);
                if (i == currentBinIndex) // same bin, simply add
                {
                    timeDiffs[i].Add(match.TimeDiff);
                }
                else if (i == currentBinIndex+1) // new bin. check in current bin has sufficient points
                {
                    // With binsize 1 and minBinCount 20, fewer than 20 points in the last time
                    // unit discards every bin so far.
                    if (timeDiffs[currentBinIndex].Count < minBinCount)
                    {
                        // not enough points. throw away everything
                        StartNew();
                        // The recursive call adds this match again and makes it the new start, so
                        // it is removed first to avoid a duplicate entry.
                        matches.RemoveAt(matches.Count - 1);
                        AddPoint(queryTime, templateTime);
                    }
                    else
                    {
                        // enough points. advance and update everything
                        timeDiffs.Add(new List<double>());
                        // The finished bin is summarized before currentBinIndex moves on, which
                        // keeps center.Count equal to the new index.
                        UpdateAverages(timeDiffs[currentBinIndex].ToArray());
                        timeDiffs[i].Add(match.TimeDiff);
                        currentBinIndex = i;
                    }
                }
                else if(i > currentBinIndex + 1)
                {
                    //start all over again since there was a gap in time
                    StartNew();
                    // A jump past the next bin, e.g. from bin 2 to bin 5, restarts the same way as
                    // a sparse bin.
                    matches.RemoveAt(matches.Count - 1);
                    AddPoint(queryTime, templateTime);
                }
                else
                {
                    // Unreachable, because i was clamped to at least currentBinIndex.
                    throw new Exception("Never get here.");
                }
            }
        }

        private void UpdateAverages(double[] diffs)
        {
            double[] l, c, u, s;
            // Only the first element of each MovingBoxPlot output is used, giving the bin's lower,
            // center and upper values; the widths are stored as distances from the center.
            NumUtils.MovingBoxPlot(diffs, diffs, 1, out l, out c, out u, out s, TestSide.Both);
            center.Add(c[0]);
            upperStd.Add(u[0] - c[0]);
            lowerStd.Add(c[0] - l[0]);

            // The first finished bin seeds the smoothed lists unchanged.
            if(center.Count == 1)
            {
                centerSm.Add(center[0]);
                upperStdSm.Add(upperStd[0]);
                lowerStdSm.Add(lowerStd[0]);
            }
            else
            {
                // Exponential smoothing: a previous centerSm of 2.0 and a new center of 3.0 give
                // 0.8·3.0 + 0.2·2.0 = 2.8, and a width moving from 1.0 to 2.0 gives 0.3·2.0 +
                // 0.7·1.0 = 1.3.
                centerSm.Add(alphaMean * center[center.Count - 1] + (1 - alphaMean) * centerSm[centerSm.Count - 1]);
                upperStdSm.Add(alphaSig * upperStd[upperStd.Count - 1] + (1 - alphaSig) * upperStdSm[upperStdSm.Count - 1]);
                lowerStdSm.Add(alphaSig * lowerStd[lowerStd.Count - 1] + (1 - alphaSig) * lowerStdSm[lowerStdSm.Count - 1]);
            }
        }

        /// <summary>
        /// Clears every binned statistic and returns to the no-start state; matches are kept.
        /// </summary>
        private void StartNew()
        {
            timeDiffs.Clear();
            center.Clear();
            lowerStd.Clear();
            upperStd.Clear();
            centerSm.Clear();
            lowerStdSm.Clear();
            upperStdSm.Clear(); 
            currentBinIndex = 0;
            timeStart = double.NaN;
        }
    }

    /// <summary>
    /// One matched pair of times; TimeDiff is template minus query, so query 30.0 and template 31.5
    /// give 1.5.
    /// </summary>
    public class RealTimePeakMatch
    {
        private readonly double queryTime;
        private readonly double templateTime;

        public RealTimePeakMatch(double queryTime, double templateTime)
        {
            this.queryTime = queryTime;
            this.templateTime = templateTime;
        }

        public double TemplateTime => templateTime;

        public double QueryTime => queryTime;

        public double TimeDiff => templateTime - queryTime;
    }
}
