/*
 * Holds a table of detected peaks as parallel per-row lists, plus per-cluster lists that group
 * rows into silac clusters and store their amino-acid counts. Rows come in two ways: AddSilac and
 * AddIso add one row per isotope cluster, and AddPeak adds a single unclustered peak. The whole
 * table can be written to a tab-separated text file and read back. SortMe orders rows by ascending
 * monoisotopic m/z, which MatchIsotope and MatchSilac need in order to take a contiguous index
 * range for a ppm window; they then filter by charge, time and, when enabled, the
 * RealTimeExtrapolator window. GetBestCandidate picks the closest of the returned rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Realtime;
using MsLib.Util;
using Parser = BaseLibS.Util.Parser;

namespace MaxQuantPLibS.Realtime
{
    /// <summary>
    /// Row i of every per-peak list describes the same peak, so all of those lists must grow and be
    /// reordered together.
    /// </summary>
    public class RealTimePeakList
    {
        /// <summary>
        /// m/z of the row's most intense member peak, or the peak's center mass for rows added by
        /// AddPeak.
        /// </summary>
        private List<double> mzs = new List<double>();
        private List<double> monoisotopicMzs = new List<double>();
        private List<double> mzerr = new List<double>();
        /// <summary>
        /// Holds -1 for rows added by AddPeak, and MatchIsotope then accepts the row at any charge.
        /// </summary>
        private List<int> charge = new List<int>();
        /// <summary>
        /// Index into isoIndices and aaCounts of the cluster that owns the row, and the row's
        /// position within that cluster; both are -1 for AddPeak rows.
        /// </summary>
        private List<int> silacIndex = new List<int>();
        private List<int> whichSilac = new List<int>();
        private List<bool> sequenced = new List<bool>();
        private List<bool> marked = new List<bool>();
        /// <summary>
        /// Not written to file; loading and AddIso set it to 0.
        /// </summary>
        private List<int> sequenceCount = new List<int>();
        private List<double> startTime = new List<double>();
        private List<double> endTime = new List<double>();
        private List<double> maxTime = new List<double>();
        private List<double> maxIntensity = new List<double>();
        private List<int> isoPatternPos = new List<int>();
        private List<int> msmsScanId = new List<int>();
        /// <summary>
        /// A value of -1 means the row has no uid.
        /// </summary>
        private List<int> uid = new List<int>();
        /// <summary>
        /// Per cluster: the row indices of its members, remapped whenever SortMe reorders the rows.
        /// </summary>
        private readonly List<int[]> isoIndices = new List<int[]>();
        private readonly List<int[]> aaCounts = new List<int[]>(); //maps the silac index to a number of aa
        /// <summary>
        /// Set by SortMe and never cleared, so rows added after the first sort are not sorted
        /// again.
        /// </summary>
        private bool sorted;

        public RealTimePeakList()
        {}

        /// <summary>
        /// Expected layout: a row count, then that many tab-separated rows of 14 or 15 fields (uid
        /// defaults to -1 when the fifteenth is missing). After that come a cluster count and two
        /// lines per cluster, the member row indices and then the amino-acid counts, in the field
        /// order Write produces.
        /// </summary>
        public RealTimePeakList(string filename)
        {
            var sr = new StreamReader(filename);
            var all = sr.ReadLine();
            var length = int.Parse(all.Trim());
            for (var i = 0; i < length; i++)
            {
                all = sr.ReadLine();
                var split = all.Split('\t');
                mzs.Add(Parser.Double(split[0]));
                monoisotopicMzs.Add(Parser.Double(split[1]));
                mzerr.Add(Parser.Double(split[2]));
                charge.Add(int.Parse(split[3]));
                silacIndex.Add(int.Parse(split[4]));
                whichSilac.Add(int.Parse(split[5]));
                sequenced.Add(bool.Parse(split[6]));
                marked.Add(bool.Parse(split[7]));
                msmsScanId.Add(int.Parse(split[8]));
                startTime.Add(Parser.Double(split[9]));
                endTime.Add(Parser.Double(split[10]));
                maxTime.Add(Parser.Double(split[11]));
                maxIntensity.Add(Parser.Double(split[12]));
                isoPatternPos.Add(int.Parse(split[13]));
                sequenceCount.Add(0);
                if (split.Length > 14)
                    uid.Add(int.Parse(split[14]));
                else uid.Add(-1);
            }
            all = sr.ReadLine();
            length = int.Parse(all.Trim());
            for (var i = 0; i < length; i++)
            {
                all = sr.ReadLine();
                var split = all.Split('\t');
                var tmp = new int[split.Length];
                for (var j = 0; j < tmp.Length; j++)
                {
                    tmp[j] = int.Parse(split[j]);
                }
                isoIndices.Add(tmp);

                all = sr.ReadLine();
                // An empty counts line becomes an empty array, as for singlet clusters, whose
                // counts are empty.
                split = all.Length == 0 ? new string[0] : all.Split('\t');
                tmp = new int[split.Length];
                for (var j = 0; j < tmp.Length; j++)
                {
                    tmp[j] = int.Parse(split[j]);
                }
                aaCounts.Add(tmp);
            }
            // The loaded table is not marked as sorted, so SortMe must still run before matching.
            sr.Close();
        }

        public int SilacCount => isoIndices.Count;

        public int IsoCount => mzs.Count;

        public int GetMsmsScanNumber(int i)
        {
            return msmsScanId[i];
        }

        public void SortMe()
        {
            if(sorted)
                return;
            // Every per-peak list must be reordered with the same order array, or rows would mix
            // values from different peaks. isoIndices and aaCounts are per cluster and are not
            // reordered, but the row indices held in isoIndices are remapped to the new rows.
            var order = ArrayUtils.Order(monoisotopicMzs.ToArray());
            // Inverse of order, newPos[old] = new. Example: order [2,0,1] puts old row 2 first, so
            // newPos becomes [1,2,0] and a cluster holding rows {0,2} becomes {1,0}.
            var newPos = new int[order.Length];
            for (var i = 0; i < order.Length; i++) newPos[order[i]] = i;
            foreach (var inds in isoIndices)
                for (var j = 0; j < inds.Length; j++) inds[j] = newPos[inds[j]];
            // Each per-peak list is rebuilt through the same order array; any new per-peak list
            // needs a line here as well.
            mzs = ArrayUtils.SubList(mzs, order);
            monoisotopicMzs = ArrayUtils.SubList(monoisotopicMzs, order);
            mzerr = ArrayUtils.SubList(mzerr, order);
            charge = ArrayUtils.SubList(charge, order);

            silacIndex = ArrayUtils.SubList(silacIndex, order);
            whichSilac = ArrayUtils.SubList(whichSilac, order);
            sequenced = ArrayUtils.SubList(sequenced, order);
            marked = ArrayUtils.SubList(marked, order);
            sequenceCount = ArrayUtils.SubList(sequenceCount, order);
            msmsScanId = ArrayUtils.SubList(msmsScanId, order);

            startTime = ArrayUtils.SubList(startTime, order);
            endTime = ArrayUtils.SubList(endTime, order);
            maxTime = ArrayUtils.SubList(maxTime, order);
            maxIntensity = ArrayUtils.SubList(maxIntensity, order);

            isoPatternPos = ArrayUtils.SubList(isoPatternPos, order);
            uid = ArrayUtils.SubList(uid, order);
            sorted = true;
        }

        public void Write(string filename)
        {
            Write(filename, new RealTimePeak[0]);
        }

        /// <summary>
        /// Writes the layout the file constructor reads, always including the uid column;
        /// sequenceCount is not written.
        /// </summary>
        public void Write(string filename, RealTimePeak[] peaks)
        {
            var sw = new StreamWriter(filename);
            sw.WriteLine(mzs.Count);
            var hash = new HashSet<int>();
            for (var i = 0; i < mzs.Count; i++)
            {
                var sb = new StringBuilder();
                sb.Append(mzs[i]);
                sb.Append("\t" + monoisotopicMzs[i]);
                sb.Append("\t" + mzerr[i]);
                sb.Append("\t" + charge[i]);
                sb.Append("\t" + silacIndex[i]);
                sb.Append("\t" + whichSilac[i]);
                sb.Append("\t" + sequenced[i].ToString());
                sb.Append("\t" + marked[i].ToString());
                sb.Append("\t" + msmsScanId[i]);
                sb.Append("\t" + startTime[i]);
                sb.Append("\t" + endTime[i]);
                sb.Append("\t" + maxTime[i]);
                sb.Append("\t" + maxIntensity[i]);
                sb.Append("\t" + isoPatternPos[i]);
                sb.Append("\t" + uid[i]);
                if(uid[i] != -1)
                    hash.Add(uid[i]);
                sw.WriteLine(sb.ToString());
            }
            sw.WriteLine(isoIndices.Count);
            for (var i = 0; i < isoIndices.Count; i++)
            {
                sw.WriteLine(StringUtils.Concat("\t", isoIndices[i]));
                sw.WriteLine(StringUtils.Concat("\t", aaCounts[i]));
            }
            sw.Close();
        }

        public void AddSilac(RealTimeSilacCluster sc, RealTimeIsotopeCluster[] ics, double[] mz, double[] mzErr, RealTimePeak[] peaks, double[] intens, List<double> times, int[] isoStart, RealTimeTargetingMode targeting)
        {
            // Indices are taken from the current row count before the loop because each AddIso
            // call appends exactly one row; with 40 rows and two clusters the new cluster holds
            // [40, 41].
            var indices = new int[ics.Length];
            for (var i = 0; i < indices.Length; i++)
            {
                indices[i] = mzs.Count + i;
            }
            for (var i = 0; i < ics.Length; i++)
            {
                var ic = ics[i];
                // isoIndices.Count is the index this cluster gets when it is added after the loop,
                // so that Add must stay after the loop.
                AddIso(ic, isoIndices.Count, i, mz, mzErr, peaks, intens, times, isoStart[i], targeting);
            }
            // The cluster's row indices and its counts are added together, so isoIndices and
            // aaCounts stay the same length.
            isoIndices.Add(indices);
            aaCounts.Add(sc.AaCounts);
        }

        /// <summary>
        /// Turns an isotope cluster into one row represented by its most intense member; mz, mzErr,
        /// intens and peaks are indexed by the peak indices in ic.Members.
        /// </summary>
        public void AddIso(RealTimeIsotopeCluster ic, int silacInd, int whichSil, double[] mz, double[] mzErr, RealTimePeak[] peaks, double[] intens, List<double> times, int isoStartPos, RealTimeTargetingMode targeting)
        {
            var values = new double[ic.Members.Length];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = intens[ic.Members[i]];
            }
            // ind is the position of the most intense member within Members, and index is that
            // member's peak index.
            var ind = ArrayUtils.MaxInd(values);
            var index = ic.Members[ind];
            mzs.Add(mz[index]);
            // Moves from the chosen isotope to the monoisotopic peak: the mass difference for
            // isotope position isoStartPos + ind, computed at mass mz·charge, is divided by charge
            // to get m/z, so a difference of 1.0 at charge 2 lowers the m/z by 0.5.
            monoisotopicMzs.Add(mz[index] - MolUtil.GetAverageDifferenceToMonoisotope(mz[index] * ic.Charge, isoStartPos + ind) / ic.Charge);
            mzerr.Add(mzErr[index]);
            charge.Add(ic.Charge);
            silacIndex.Add(silacInd);
            whichSilac.Add(whichSil);
            var seq = false;
            // The row counts as sequenced as soon as any member's SequenceCount is below 2.
            foreach (var memberIndex in ic.Members)
            {
                if (peaks[memberIndex].SequenceCount < 2)
                {
                    seq = true;
                    break;
                }

            }
            sequenced.Add(seq);
            var u = -1;
            // The uid and the MS/MS scan number come from the first member, in Members order, that
            // has one; otherwise they are -1.
            foreach (var index1 in ic.Members)
            {
                if (peaks[index1].Uid == -1) continue;
                u = peaks[index1].Uid;
                break;
            }
            uid.Add(u);
            var msms = -1;
            foreach (var index1 in ic.Members)
            {
                if (peaks[index1].MsmsScanNumber == -1) continue;
                msms = peaks[index1].MsmsScanNumber;
                break;
            }
            msmsScanId.Add(msms);
            // Rows are marked here only in Sequenced targeting mode, and only when the row counts
            // as sequenced and has an MS/MS scan.
            if (targeting == RealTimeTargetingMode.Sequenced)
            {
                marked.Add(seq && msms != -1);
            }
            else
            {
                marked.Add(false);
            }
            sequenceCount.Add(0);
            // Start, end and apex values come from the most intense member only, with times
            // indexed by its first and last scan indices.
            startTime.Add(times[peaks[index].FirstScanIndex]);
            endTime.Add(times[peaks[index].LastScanIndex]);
            var p = peaks[index];
            double maxTimeIndex;
            var max = p.GetMaxIntensity(times, out maxTimeIndex);
            maxTime.Add(maxTimeIndex);
            maxIntensity.Add(max);
            isoPatternPos.Add(isoStartPos + ind);
        }

        /// <summary>
        /// Adds a peak that belongs to no isotope cluster: its center mass is stored as both m/z
        /// values and the cluster fields are -1, so MatchIsotope accepts it at any charge while
        /// MatchSilac needs an exact charge.
        /// </summary>
        public void AddPeak(RealTimePeak peak, List<double> times)
        {
            double maxTimeIndex;
            var max = peak.GetMaxIntensity(times, out maxTimeIndex);
            mzs.Add(peak.CenterMass);
            monoisotopicMzs.Add(peak.CenterMass);
            mzerr.Add(peak.MzError);
            charge.Add(-1);
            silacIndex.Add(-1);
            whichSilac.Add(-1);
            sequenced.Add(peak.Sequenced);
            marked.Add(peak.Marked);
            sequenceCount.Add(peak.SequenceCount);
            msmsScanId.Add(peak.MsmsScanNumber);
            startTime.Add(times[peak.FirstScanIndex]);
            endTime.Add(times[peak.LastScanIndex]);
            maxTime.Add(maxTimeIndex);
            maxIntensity.Add(max);
            isoPatternPos.Add(-1);
            uid.Add(peak.Uid);
        }

        /// <summary>
        /// Takes a cluster index, not a row index, and returns the stored array itself, so changing
        /// the array changes the table.
        /// </summary>
        public int[] GetIsoIndices(int index)
        {
            return isoIndices[index];
        }

        public double GetMz(int index)
        {
            return mzs[index];
        }

        public double GetMonoMz(int index)
        {
            return monoisotopicMzs[index];
        }

        public double GetMzErr(int index)
        {
            return mzerr[index];
        }

        public int GetCharge(int index)
        {
            return charge[index];
        }

        public int GetSilacIndex(int index)
        {
            return silacIndex[index];
        }

        public int GetWhichSilac(int index)
        {
            return whichSilac[index];
        }

        public bool GetSequenced(int index)
        {
            return sequenced[index];
        }

        public void SetSequenced(int index, bool b)
        {
            sequenced[index] = b;
        }

        public int GetSequenceCount(int index)
        {
            return sequenceCount[index];
        }

        public void SetSequenceCount(int index, int count)
        {
            sequenceCount[index] = count;
        }

        public bool GetMarked(int index)
        {
            return marked[index];
        }

        public void SetMarked(int index, bool b)
        {
            marked[index] = b;
        }

        public int GetMsMsScanId(int index)
        {
            return msmsScanId[index];
        }

        public void SetMsmsScanId(int index, int id)
        {
            msmsScanId[index] = id;
        }

        public double GetStartTime(int index)
        {
            return startTime[index];
        }

        public double GetEndTime(int index)
        {
            return endTime[index];
        }

        public double GetMaxTime(int index)
        {
            return maxTime[index];
        }

        public double GetMaxIntensity(int index)
        {
            return maxIntensity[index];
        }

        public int GetIsoPatternPos(int index)
        {
            return isoPatternPos[index];
        }

        public int[] GetAaCounts(int index)
        {
            return aaCounts[index];
        }

        public int GetUid(int index)
        {
            return uid[index];
        }

        /// <summary>
        /// The parameter shares the field's name, hence this.uid.
        /// </summary>
        public void SetUid(int index, int uid)
        {
            this.uid[index] = uid;
        }

        /// <summary>
        /// Returns the rows within massPpmTol ppm of monoMz whose charge equals charge or is -1,
        /// and whose time passes the fixed window and, when enabled, the extrapolated one.
        /// </summary>
        public int[] MatchIsotope(double monoMz, int charge, double maxTime, double massPpmTol, double timeTol, RealTimeExtrapolator extrapolator, bool matchBeginning, bool dynamicTimeWindow)
        {
            // Example: monoMz 500 at 10 ppm gives a range of 0.005, a window from 499.995 to
            // 500.005.
            var range = massPpmTol * monoMz * 1e-6;
            var mz1 = monoMz - range;
            var mz2 = monoMz + range;
            // Scanning i1..i2 finds every row in the window only if monoisotopicMzs is ascending,
            // as SortMe leaves it; -1 or i1 > i2 means no row lies in the window.
            var i1 = ArrayUtils.CeilIndex(monoisotopicMzs, mz1);
            var i2 = ArrayUtils.FloorIndex(monoisotopicMzs, mz2);
            if (i1 == -1 || i2 == -1 || i1 > i2)
                return new int[0];
            var cands = new List<int>();
            for (var i = i1; i <= i2; i++)
            {
                if (this.charge[i] != -1 && this.charge[i] != charge)
                    continue;
                // With matchBeginning the row's start time, not its apex time, is compared with
                // maxTime.
                var ctime = matchBeginning ? startTime[i] : this.maxTime[i];
                if (Math.Abs(ctime - maxTime) > timeTol)
                    continue;
                // The deviation ctime - maxTime must lie between LastMean minus the scaled lower
                // width and LastMean plus the scaled upper width, with both widths multiplied by 2
                // for start times and by 1.2 for apex times. Example: LastMean 0.5, LastUpper 0.3
                // and LastLower 0.2 with apex matching accept deviations from 0.26 to 0.86. The
                // timeTol check must also pass.
                if (extrapolator.HasMeans(maxTime) && dynamicTimeWindow)
                {
                    var ranger = extrapolator.LastUpper * (matchBeginning ? 2 : 1.2);
                    if (ctime - maxTime > extrapolator.LastMean + ranger)
                        continue;
                    ranger = extrapolator.LastLower * (matchBeginning ? 2 : 1.2);
                    if (ctime - maxTime < extrapolator.LastMean - ranger)
                        continue;
                }
                cands.Add(i);
            }
            return cands.ToArray();
        }

        /// <summary>
        /// Uses the same ppm and time filters as MatchIsotope, but the charge must equal ch
        /// exactly, the row's position in its cluster must equal whichSil, and its cluster's
        /// amino-acid counts must agree with aaC.
        /// </summary>
        public int[] MatchSilac(double monoMz, int ch, int whichSil, double maxT, int[] aaC, double massPpmTol, double timeTol, RealTimeExtrapolator extrapolator, bool matchBeginning, bool dynamicTimeWindow)
        {
            var range = massPpmTol * monoMz * 1e-6;
            var mz1 = monoMz - range;
            var mz2 = monoMz + range;
            var i1 = ArrayUtils.CeilIndex(monoisotopicMzs, mz1);
            var i2 = ArrayUtils.FloorIndex(monoisotopicMzs, mz2);
            if (i1 == -1 || i2 == -1 || i1 > i2)
            {
                return new int[0];
            }
            var cands = new List<int>();
            for (var i = i1; i <= i2; i++)
            {
                if (charge[i] != ch)
                    continue;

                var ctime = matchBeginning ? startTime[i] : maxTime[i];
                if (Math.Abs(ctime - maxT) > timeTol)
                {
                    continue;
                }
                if (extrapolator.HasMeans(maxT) && dynamicTimeWindow)
                {
                    var ranger = extrapolator.LastUpper;
                    if (matchBeginning) ranger *= 2; else ranger *= 1.2;
                    if (ctime - maxT > extrapolator.LastMean + ranger)
                    {
                        continue;
                    }
                    ranger = extrapolator.LastLower;
                    if (matchBeginning) ranger *= 2; else ranger *= 1.2;
                    if (ctime - maxT < extrapolator.LastMean - ranger)
                    {
                        continue;
                    }
                }
                // whichSilac is the row's position within its cluster as set by AddSilac, so only
                // the same slot of another cluster passes.
                if (whichSilac[i] != whichSil)
                {
                    continue;
                }

                var ok = true;
                // Counts are looked up through the row's cluster; only the first aaC.Length
                // entries are compared, so an empty aaC accepts any cluster.
                var counts = aaCounts[silacIndex[i]];
                for (var j = 0; j < aaC.Length; j++)
                {
                    if (aaC[j] != counts[j])
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                {
                    continue;
                }

                cands.Add(i);
            }
            return cands.ToArray();
        }

        /// <summary>
        /// A single candidate is returned without checking it; otherwise the row with the smallest
        /// monoisotopic m/z distance wins, the earlier one on ties, and an empty array gives -1.
        /// </summary>
        public int GetBestCandidate(double monoMz, int[] candidates)
        {
            if (candidates.Length == 1)
            {
                return candidates[0];
            }
            var minDist = double.MaxValue;
            var ind = -1;
            foreach (var index in candidates)
            {
                var dist = Math.Abs(monoMz - monoisotopicMzs[index]);
                if (!(dist < minDist)) continue;
                minDist = dist;
                ind = index;
            }
            return ind;
        }

        public bool IsSequenced(int index)
        {
            return sequenced[index];
        }

        public bool IsMarked(int index)
        {
            return marked[index];
        }
    }
}
