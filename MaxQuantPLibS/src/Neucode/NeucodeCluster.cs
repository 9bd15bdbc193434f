/*
 * Pairs each low-resolution MS1 peak with the high-resolution NeuCode peaks whose time and m/z
 * outlines overlap it, turns the resulting bipartite graph into clusters, and rewrites the peak
 * files so that each low-resolution cluster becomes one merged peak. RewirePeaks chooses the low-
 * and high-resolution views of the raw data. GetNeighborList narrows candidate pairs with an m/z
 * window and a bounding-box test before the exact polygon test. MergePeaks streams the merged
 * peaks into temporary files that then replace the originals. The high-resolution clusters and a
 * peak-to-cluster lookup are stored on the peak list before the merge starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Data;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;
using MaxQuantPLibS.Data.Plist;
using System.IO;
using BaseLibS.Mol;

namespace MaxQuantPLibS.Neucode{
    public static class NeucodeCluster{

        /// <summary>
        /// With more than one MS1 resolution, the high-resolution view uses the scans of resolution
        /// index 1. The low-resolution view then uses either those same scans built with the
        /// NeuCode resolution settings or the real scans of index 0. With a single resolution, both
        /// views use all MS1 scans, and the low one is built with the NeuCode resolution settings.
        /// </summary>
        internal static void RewirePeaks(RunLayer runLayer, PeakListLayer pl, RawFileLayer rf, GroupParams param) {
            bool hasHighRes = rf.Ms1ResolutionValues.Length > 1;
            IRawLayer rfLow = hasHighRes ? ((param.neucodeInSilicoLowRes) ? new RawLayerMs1(rf, rf.GetMs1IndsForResolution(1), param.neucodeResolution, param.neucodeResolutionInMda) { Buffered = true } : new RawLayerMs1(rf, rf.GetMs1IndsForResolution(0)) { Buffered = true }) : 
                                            new RawLayerMs1(rf, param.neucodeResolution, param.neucodeResolutionInMda) { Buffered = true };
            IRawLayer rfHigh = hasHighRes ? new RawLayerMs1(rf, rf.GetMs1IndsForResolution(1)) : new RawLayerMs1(rf);

            var bgl = GetNeighborList(pl, rfLow, rfHigh);
            int[][] clustersNeucode, hiResClusters;
            bgl.GetAllClusters(out clustersNeucode, out hiResClusters);
            // The high-resolution clusters are kept on the peak list, while the low-resolution
            // clusters are used only for the merge below.
            pl.NeucodeClusters = hiResClusters;
            pl.NeucodePeakToCluster = PeakToCluster(hiResClusters, pl.PeakCountNeucode);

            var basePath = runLayer.BasePath;
            MergePeaks(clustersNeucode, pl, rfLow, param.intensityDetermination, basePath);
        }

        /// <summary>
        /// Inverts the cluster list into an array indexed by high-resolution peak, where ans[ind]
        /// is the cluster holding that peak. Peaks in no cluster keep the default 0, and a peak
        /// listed in several clusters keeps the last one.
        /// </summary>
        private static int[] PeakToCluster(int[][] hiResClusters, int n) {
            var ans = new int[n];
            for (var i = 0; i < hiResClusters.Length; i++) foreach (var ind in hiResClusters[i]) ans[ind] = i;
            return ans;
        }

        /// <summary>
        /// Writes one merged peak per low-resolution cluster, in cluster order, into files carrying
        /// the temporary suffix "1". This keeps the original peak files in place for pl.GetPeak
        /// while the clusters are merged.
        /// </summary>
        private static void MergePeaks(int[][] clusters1, PeakListLayer pl, IRawLayer rfLow, IntensityDetermination intensityDetermination, string basePath) {
            var peaksPath = basePath + Suffix.peaks;
            var writer = PeakDetection.InitializeWriter(peaksPath + "1");
            var countWriter = PeakDetection.InitializeWriter(peaksPath + Suffix.I + "1");
            var timeWriter1 = PeakDetection.InitializeWriter(peaksPath + Suffix.t1 + "1");
            var timeWriter2 = PeakDetection.InitializeWriter(peaksPath + Suffix.t2 + "1");
            // A placeholder count is written first and overwritten at offset 0 once every cluster
            // is written; the final count is the number of clusters, since each cluster yields one
            // peak.
            countWriter.Write(0);
            var buffer = new List<WritablePeak>();
            foreach (var cl1 in clusters1) {
                var peak = MergePeaks(cl1, pl, intensityDetermination);
                var p = new WritablePeak(peak, rfLow);
                buffer.Add(p);
                // Peaks are handed to PeakDetection.Write in batches once 10000 have accumulated,
                // and the remainder is written after the loop.
                if (!(buffer.Count < 10000)) PeakDetection.Write(buffer, writer, countWriter, timeWriter1, timeWriter2, true);
            }
            if (buffer.Count > 0) PeakDetection.Write(buffer, writer, countWriter, timeWriter1, timeWriter2, true);
            countWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            countWriter.Write(clusters1.Length);

            writer.Close();
            countWriter.Close();
            timeWriter1.Close();
            timeWriter2.Close();
            // The peak list's readers are disposed only after every merged peak has been read and
            // written, and before Mv deletes the originals.
            pl.DisposeDataReaders();

            Mv(peaksPath, "1");
            Mv(peaksPath + Suffix.I, "1");
            Mv(peaksPath + Suffix.t1, "1");
            Mv(peaksPath + Suffix.t2, "1");
            // After the swap, the index data and the stored count are refreshed from the new
            // files.
            pl.SetIndexData(true);
            pl.WriteCount();
            pl.PeakCount = -1;
        }

        /// <summary>
        /// Replaces the file at path with its temporary twin path + tmpSuffix by deleting the
        /// original and renaming the temporary file.
        /// </summary>
        private static void Mv(string path, string tmpSuffix) {
            File.Delete(path);
            File.Move(path + tmpSuffix, path);
        }
        
        /// <summary>
        /// A single-member cluster returns its peak unchanged; larger clusters are combined by the
        /// Peak constructor using the chosen intensity determination.
        /// </summary>
        private static Peak MergePeaks(int[] cluster, PeakListLayer pl, IntensityDetermination intensityDetermination) {
            var peaks = new Peak[cluster.Length];
            for (var i = 0; i < peaks.Length; i++) {
                peaks[i] = pl.GetPeak(cluster[i]);
            }
            return cluster.Length == 1 ? peaks[0] : new Peak(peaks, intensityDetermination);
        }

        /// <summary>
        /// Builds the graph between low-resolution peaks (pl.GetPeak indices) and high-resolution
        /// NeuCode peaks (pl.GetPeakNeucode indices). High peaks are sorted by mean m/z so that the
        /// candidates for each low peak form one contiguous range found with CeilIndex and
        /// FloorIndex. Low peaks are sorted by minimum m/z, and order and ordHigh map sorted
        /// positions back to the original indices used for the edges and the caches.
        /// </summary>
        private static NeighbourListBipartite GetNeighborList(PeakListLayer pl, IRawLayer rfLow, IRawLayer rfHigh) {
            // One peak is tested against many partners, so each outline is computed once and then
            // reused while it stays cached. The two caches are kept apart because low and high
            // indices are separate numberings.
            var polyCacheLow = new Cache<int, double[][]>(){MaxEntries = 1000000};
            var polyCacheHigh = new Cache<int, double[][]>() { MaxEntries = 1000000 };
            var minTimesNeucode = pl.MinTimes;
            var maxTimesNeucode = pl.MaxTimes;
            var minMzNeucode = pl.MinMz;
            var maxMzNeucode = pl.MaxMz;

            var minTimesHigh = pl.MinTimesNeucode;
            var maxTimesHigh = pl.MaxTimesNeucode;
            var minMhigh = pl.MinMzNeucode;
            var maxMhigh = pl.MaxMzNeucode;
            var meanMhigh = new double[minMhigh.Length];
            for (var i = 0; i < meanMhigh.Length; i++) meanMhigh[i] = 0.5 * (maxMhigh[i] + minMhigh[i]);
            var ordHigh = ArrayUtils.Order(meanMhigh);
            minTimesHigh = ArrayUtils.SubArray(minTimesHigh, ordHigh);
            maxTimesHigh = ArrayUtils.SubArray(maxTimesHigh, ordHigh);
            minMhigh = ArrayUtils.SubArray(minMhigh, ordHigh);
            maxMhigh = ArrayUtils.SubArray(maxMhigh, ordHigh);
            meanMhigh = ArrayUtils.SubArray(meanMhigh, ordHigh);

            var order = ArrayUtils.Order(minMzNeucode);

            minTimesNeucode = ArrayUtils.SubArray(minTimesNeucode, order);
            maxTimesNeucode = ArrayUtils.SubArray(maxTimesNeucode, order);
            minMzNeucode = ArrayUtils.SubArray(minMzNeucode, order);
            maxMzNeucode = ArrayUtils.SubArray(maxMzNeucode, order);
            var widthMap = GetWidthMap(minMhigh, maxMhigh);

            var bgl = new NeighbourListBipartite();
            for (var i = 0; i < minTimesNeucode.Length; i++) {
                var minTimeLow = minTimesNeucode[i];
                var maxTimeLow = maxTimesNeucode[i];
                var minMLow = minMzNeucode[i];
                var maxMLow = maxMzNeucode[i];
                // hit is the widest high-resolution peak width near this m/z. A high peak that
                // overlaps the low m/z range can have its mean up to half its width outside that
                // range, so widening by the full width keeps every such peak. For example, a low
                // range 500.00–500.02 with hit 0.01 searches means from 499.99 to 500.03.
                var hit = widthMap.Get(minMLow);
                var indHighMhLow = ArrayUtils.CeilIndex(meanMhigh, minMLow - hit);
                var indHighMhHigh = ArrayUtils.FloorIndex(meanMhigh, maxMLow + hit);
                // A negative index from either search means there is no candidate range, so this
                // low peak gets no edges.
                if (indHighMhLow < 0 || indHighMhHigh < 0) continue;

                for (var j = indHighMhLow; j <= indHighMhHigh; j++) {
                    // ok is true when the two bounding boxes in time and m/z are disjoint,
                    // including boxes that only touch at an edge; such pairs are skipped before
                    // the costlier polygon test.
                    var ok = minTimeLow >= maxTimesHigh[j] ||
                             maxTimeLow <= minTimesHigh[j] ||
                             minMLow >= maxMhigh[j] ||
                             maxMLow <= minMhigh[j];
                    if (ok) continue;
                    var indLow = order[i];
                    var indHigh = ordHigh[j];
                    double[] pXlow, pYlow;
                    GetPolygonLow(indLow, pl, rfLow, out pXlow, out pYlow, polyCacheLow);
                    double[] pXhigh, pYhigh;
                    GetPolygonHigh(indHigh, pl, rfHigh, out pXhigh, out pYhigh, polyCacheHigh);
                    if (!PolygonsIntersect(pXlow, pYlow, pXhigh, pYhigh)) continue;
                    bgl.Add(indLow, indHigh);
                }
            }
            return bgl;
        }

        /// <summary>
        /// Maps m/z to the widest high-resolution peak seen near it. Peaks are binned by their mean
        /// m/z rounded to an integer, each bin keeps its largest width, and the sorted bins become
        /// interpolation nodes. For example, means 499.6 (width 0.03) and 500.4 (width 0.02) both
        /// fall into bin 500, which gets 0.03. Math.Round rounds halves to even, so 500.5 also
        /// lands in bin 500.
        /// </summary>
        private static LinearInterpolator GetWidthMap(double[] minMhigh, double[] maxMhigh) {
            var map = new Dictionary<int, List<double>>();
            for (var i = 0; i < minMhigh.Length; i++) {
                var width = maxMhigh[i] - minMhigh[i];
                var mz = (int) Math.Round(0.5 * (maxMhigh[i] + minMhigh[i])); 
                if (!map.ContainsKey(mz)) map.Add(mz,new List<double>());
                map[mz].Add(width);
            }
            var reducedMap = new Dictionary<int, double>();
            foreach (var kvp in map) {
                reducedMap.Add(kvp.Key, kvp.Value.Max());
            }
            var keys = reducedMap.Keys.ToArray();
            Array.Sort(keys);
            var values = new double[keys.Length];
            for (var i = 0; i < values.Length; i++) values[i] = reducedMap[keys[i]];
            var ip = new LinearInterpolator(keys.ToDoubles(), values);
            ip.FlattenEnds();
            return ip;
        }

        /// <summary>
        /// Returns the cached outline of high-resolution peak indHigh, or computes it against the
        /// high-resolution raw view and caches it as {x, y}.
        /// </summary>
        private static void GetPolygonHigh(int indHigh, PeakListLayer pl, IRawLayer rf, out double[] x, out double[] y, Cache<int, double[][]> polyCacheHigh) {
            if (polyCacheHigh.ContainsKey(indHigh)) {
                var temp = polyCacheHigh[indHigh];
                x = temp[0];
                y = temp[1];
                return;
            }
            var peakHigh = pl.GetPeakNeucode(indHigh);
            peakHigh.GetPolygon(rf, out x, out y);
            polyCacheHigh.Add(indHigh, new[]{x,y});
        }

        /// <summary>
        /// Works like GetPolygonHigh, but for low-resolution peak indices, which are read through
        /// pl.GetPeak and outlined against the low-resolution view.
        /// </summary>
        private static void GetPolygonLow(int indLow, PeakListLayer pl, IRawLayer rf, out double[] x, out double[] y, Cache<int, double[][]> polyCacheLow) {
            if (polyCacheLow.ContainsKey(indLow)) {
                var temp = polyCacheLow[indLow];
                x = temp[0];
                y = temp[1];
                return;
            }
            var peakLow = pl.GetPeak(indLow);
            peakLow.GetPolygon(rf, out x, out y);
            polyCacheLow.Add(indLow, new[] { x, y });
        }

        /// <summary>
        /// Both outlines are treated as closed, with the last vertex joined to the first. Two
        /// polygons overlap if any pair of edges crosses. If none cross, they can overlap only when
        /// one lies wholly inside the other, which is settled by testing one vertex of each against
        /// the other.
        /// </summary>
        private static bool PolygonsIntersect(double[] p1X, double[] p1Y, double[] p2X, double[] p2Y) {
            var n1 = p1X.Length;
            var n2 = p2X.Length;
            for (var i = 0; i < n1; i++) {
                var next1 = i == n1 - 1 ? 0 : i + 1;
                var p1x = p1X[i];
                var p1y = p1Y[i];
                var q1x = p1X[next1];
                var q1y = p1Y[next1];
                for (var j = 0; j < n2; j++) {
                    var next2 = j == n2 - 1 ? 0 : j + 1;
                    var p2x = p2X[j];
                    var p2y = p2Y[j];
                    var q2x = p2X[next2];
                    var q2y = p2Y[next2];
                    var intersect = LineSegmentsIntersect(p1x, p1y, q1x, q1y, p2x, p2y, q2x, q2y);
                    if (intersect) return true;
                }
            }
            if (PolygonContains(p1X, p1Y, p2X[0], p2Y[0])) return true;
            return PolygonContains(p2X, p2Y, p1X[0], p1Y[0]);
        }

        /// <summary>
        /// Uses an even–odd ray test. After a bounding-box rejection, it counts the edges that
        /// cross the horizontal ray from the point toward positive x, and an odd count means
        /// inside. For example, a point inside a square crosses only the square's right edge,
        /// giving 1.
        /// </summary>
        private static bool PolygonContains(double[] p1X, double[] p1Y, double p2X, double p2Y) {
            double xLo, xHi;
            ArrayUtils.MinMax(p1X, out xLo, out xHi);
            if (p2X < xLo || p2X > xHi) return false;
            double yLo, yHi;
            ArrayUtils.MinMax(p1Y, out yLo, out yHi);
            if (p2Y < yLo || p2Y > yHi) return false;
            var nInt = 0;
            var n = p1X.Length;
            for (var i = 0; i < n; i++) {
                var next = i == n - 1 ? 0 : i + 1;
                var q1X = p1X[i];
                var q1Y = p1Y[i];
                var q2X = p1X[next];
                var q2Y = p1Y[next];
                var intersect = LineSegmentIntersectsRay(q1X - p2X, q1Y - p2Y, q2X - p2X, q2Y - p2Y); // pretending p2 is at origin
                if (!intersect) continue;
                nInt++;
            }
            return nInt % 2 == 1;
        }

        private static bool LineSegmentIntersectsRay(double p1X, double p1Y, double p2X, double p2Y) { // the tested point is at the origin
            // Both endpoints on one side of the x-axis cannot cross it; an endpoint exactly on
            // the axis counts as below it, so a shared vertex is counted once.
            if ((p1Y > 0) == (p2Y > 0)) return false;
            if (p1X < 0 && p2X < 0) return false; // both end points are left of the origin
            // A horizontal edge never reaches this point, so the divisor is non-zero.
            var intersectX = p1X - p1Y * (p2X - p1X) / (p2Y - p1Y); // extending the line until it meets the x-axis
            return intersectX > 0;
        }

        /// <summary>
        /// Tests whether segment p crosses segment q, by the parameter t along q and the
        /// parameter s along p.
        /// </summary>
        private static bool LineSegmentsIntersect(double p1X, double p1Y, double p2X, double p2Y, double q1X, double q1Y, double q2X, double q2Y) {
            // poc is the 2D cross product of the two directions and is zero for parallel segments.
            // In that case the result depends only on num, so collinear segments count as crossing
            // whatever their overlap. For p (0,0)–(2,0) and q (1,-1)–(1,1): poc = 4, num = 2, t =
            // 0.5 and s = 0.5, so they cross at (1,0).
            const double eps = 1E-10;
            var shX = p2X - p1X;
            var shY = p2Y - p1Y;
            var shqX = q2X - q1X;
            var shqY = q2Y - q1Y;
            var shpqX = p1X - q1X;
            var shpqY = p1Y - q1Y;
            var poc = -shY * shqX + shX * shqY;
            var num = -shY * shpqX + shX * shpqY;
            if (Math.Abs(poc) < eps) return Math.Abs(num) < eps; // parallel
            var t = num / poc;
            var s = (-shqY * shpqX + shqX * shpqY) / poc;
            // eps widens both parameter ranges slightly, so segments that meet at an endpoint
            // count as crossing.
            return t > -eps && t < 1.0 + eps && s > -eps && s < 1.0 + eps;
        }
    }
}
