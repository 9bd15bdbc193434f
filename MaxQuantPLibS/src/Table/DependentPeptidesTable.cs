/*
 * Groups dependent-peptide multiplets from every run into one output row for each (base peptide
 * sequence, cluster index) pair. CreateColumns declares three columns, and Fill writes them by
 * position. The column order there must therefore stay in step with the row indexes 0, 1 and 2
 * used in Fill. Fill first scans all runs and builds the grouping in memory, then emits the rows
 * in a second pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;

namespace MaxQuantPLibS.Table
{
    public class DependentPeptidesTable
    {
        public static void CreateColumns(ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Base peptide sequence", 60, ColumnType.String);
            table.AddColumn("Cluster index", 60, ColumnType.Int);
            table.AddColumn("Multiplets (run, multiplet)", 60, ColumnType.String);
        }

        public static void Fill(IDataTable table, MaxQuantParams mqpar)
        {
            // Tuple keys compare by value, so the same base sequence and cluster index found in
            // different runs share one list of (run index, multiplet index) pairs.
            Dictionary<Tuple<string, int>, List<Tuple<int, int>>> dict = new Dictionary<Tuple<string, int>, List<Tuple<int, int>>>();
            MaxQuantPLibS.Data.Plist.PeakListLayer[] peakListLayers = new MaxQuantPLibS.Data.Plist.PeakListLayer[mqpar.FileCount];
            for (int i = 0; i < mqpar.FileCount; i++)
            {
                string dataFilePath = mqpar.FilePaths[i];
                RunLayer posLayer = new Run(dataFilePath).GetPosLayer();
                MaxQuantPLibS.Dependent.DependentIdentifications multiDpi = posLayer.MultiDpi;
                MaxQuantPLibS.Data.Plist.PeakListLayer peakListLayer = posLayer.PeakListLayer;
                peakListLayers[i] = peakListLayer;
                for (int j = 0; j < peakListLayer.MultipletCount; j++)
                {
                    // A negative row means multiplet j has no dependent identification, so it is
                    // left out of every output row.
                    int rowBySilIsoIndex = multiDpi.GetRowBySilIsoIndex(j);
                    if (rowBySilIsoIndex < 0)
                    {
                        continue;
                    }

                    Tuple<string, int> key = new Tuple<string, int>(multiDpi.GetBaseSequence(rowBySilIsoIndex), multiDpi.GetClusterIndex(rowBySilIsoIndex));
                    List<Tuple<int, int>> value;
                    if (!dict.TryGetValue(key, out value))
                    {
                        value = new List<Tuple<int, int>>();
                        dict[key] = value;
                    }
                    // Pairs are appended run by run and then by ascending multiplet, so each list
                    // is ordered by run and then by multiplet.
                    value.Add(new Tuple<int, int>(i, j));
                }
            }
            // Rows come out in dictionary enumeration order, not sorted by sequence or cluster.
            foreach (var aa in dict.Select(kv => new { BaseSequence = kv.Key.Item1, ClusterIndex = kv.Key.Item2, Multiplets = kv.Value }))
            {
                string baseSequence = aa.BaseSequence;
                int clusterIndex = aa.ClusterIndex;
                List<Tuple<int, int>> multiplets = aa.Multiplets;
                var row = table.NewRow();
                row[0] = baseSequence;
                row[1] = clusterIndex;
                // Tuple.ToString renders each pair as "(run, multiplet)", so pairs (0, 5) and (2,
                // 17) give "(0, 5),(2, 17)". Commas therefore appear both inside and between
                // pairs.
                row[2] = String.Join(",", multiplets.Select(tuple => tuple.ToString()));
                table.AddRow(row);
                for (int i = 0; i < multiplets.Count; i++)
                {
                    var t = multiplets[i];
                    int run = t.Item1;
                    int multiplet = t.Item2;
                    var peakListLayer = peakListLayers[run];
                }
            }
        }
    }
}
