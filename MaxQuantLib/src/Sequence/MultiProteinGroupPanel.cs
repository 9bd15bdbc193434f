/*
 * Supplies the paint and size callbacks for a scrollable grid that shows protein groups from a
 * SequenceControl. Residue positions run across in columns of CellWidth, and each protein in a
 * group stacks one row per display track. Register stores the control and installs callbacks for
 * the column header (position numbers), the row header (protein id and track title per row) and
 * the main view (track renderings). Each of these returns early while SequenceWindow or its
 * GroupIndices is null or empty. The row header and main view share one vertical layout:
 * ProteinGroupStarts gives each group's top in content pixels, protein and track offsets come from
 * the cell height and gaps, and the scroll offset y is subtracted to get viewport coordinates.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Num.Vector;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    public class MultiProteinGroupPanel : ICompoundScrollableControlModel {
        private static readonly Color2 oddBgColor = Color2.FromArgb(247, 247, 247);
        private static readonly Brush2 oddBgBrush = new Brush2(oddBgColor);
        public static readonly Font2 rowHeaderFont = new Font2("Arial Unicode MS", 7f);
        public static readonly Font2 numbersFont = new Font2("Arial Unicode MS", 6f);

        /// <summary>
        /// Set by Register and read for the row-header width and the view width when drawing
        /// separator lines, so Register must run before any painting.
        /// </summary>
        private ICompoundScrollableControl control;

        public SequenceControl SequenceWindow { get; set; }
        public float UserSf { get; set; } = 1.0f;

        public void Register(ICompoundScrollableControl control1, float sfx) {
            this.control = control1;

            control1.OnPaintColumnHeaderView = (g, x, width) => {
                if (SequenceWindow?.GroupIndices is null || SequenceWindow.GroupIndices.Length == 0) return;

                // The visible column range comes from the scroll offset: with CellWidth 10, x 35
                // and width 50 this gives columns 3 to 8, and column 3 starts at cellX -5, partly
                // scrolled off.
                int min = x / SequenceWindow.CellWidth;
                int max = (x + width) / SequenceWindow.CellWidth;
                if (min < 0) return;
                for (int gvi = min; gvi <= max; gvi++) {
                    int cellX = gvi * SequenceWindow.CellWidth - x;
                    // Even columns get a shaded band in the lower half of the header, which gives
                    // alternating stripes.
                    if (gvi % 2 == 0) {
                        g.FillRectangle(oddBgBrush, cellX, control1.ColumnHeaderHeight / 2, SequenceWindow.CellWidth, control1.ColumnHeaderHeight / 2);
                    }
                    // Columns are numbered from 1. The lower half shows a number that may be cut
                    // to fit the cell, and every tenth number is also written in full on the upper
                    // half.
                    int number = gvi + 1;
                    string numberString = GetNumberString(number, SequenceWindow.CellWidth);
                    g.DrawString(numberString, numbersFont, Brushes2.Black, cellX, control1.ColumnHeaderHeight / 2 - 1);
                    if (number % 10 == 0) {
                        g.DrawString("" + number, numbersFont, Brushes2.Black, cellX, -1);
                    }
                }
            };

            control1.OnPaintCornerView = g => { };

            control1.OnPaintMainView = (g, x, y, width, height, isOverview) => {
                if (SequenceWindow?.GroupIndices is null || SequenceWindow.GroupIndices.Length == 0) return;

                DisplayTrack[] tracks = SequenceWindow.GetTracks();
                int[] gviProteinGroupStarts = SequenceWindow.ProteinGroupStarts;
                // The group indices found for the viewport's top and bottom edges are widened by
                // one on each side and clamped to the array, so groups that straddle an edge are
                // still painted. An empty ProteinGroupStarts gives max -1, and nothing is drawn.
                int min = Math.Max(0, gviProteinGroupStarts.CeilIndex(y) - 1);
                int max = Math.Min(gviProteinGroupStarts.Length - 1, gviProteinGroupStarts.FloorIndex(y + height) + 1);
                if (min < 0 || max < 0) return;
                for (int pgIndex = min; pgIndex <= max; pgIndex++) {
                    if (pgIndex >= gviProteinGroupStarts.Length) continue;
                    PaintMainViewProteinGroup(pgIndex,
                        gviProteinGroupStarts[pgIndex], g, x, y, width, height, tracks);
                }
            };

            control1.OnPaintRowHeaderView = (g, y, height) => {
                if (SequenceWindow?.GroupIndices is null || SequenceWindow.GroupIndices.Length == 0) return;

                DisplayTrack[] tracks = SequenceWindow.GetTracks();
                int[] gviProteinGroupStarts = SequenceWindow.ProteinGroupStarts;
                int min = Math.Max(0, gviProteinGroupStarts.CeilIndex(y) - 1);
                int max = Math.Min(gviProteinGroupStarts.Length - 1, gviProteinGroupStarts.FloorIndex(y + height) + 1);
                if (min < 0 || max < 0) return;
                for (int pgIndex = min; pgIndex <= max; pgIndex++) {
                    if (pgIndex >= gviProteinGroupStarts.Length) continue;
                    PaintRowViewProteinGroup(pgIndex,
                        gviProteinGroupStarts[pgIndex], g, y, height, tracks);
                }
            };

            // Without a SequenceWindow the control gets a 100 by 100 content area.
            control1.TotalWidth = () => SequenceWindow?.TotalWidth ?? 100;
            control1.TotalHeight = () => SequenceWindow?.TotalHeight ?? 100;
        }

        /// <summary>
        /// Keeps at most cellWidth / 5 trailing digits: 1234 with cellWidth 15 allows 3 digits and
        /// yields "234", and a cellWidth below 5 allows none and yields an empty string.
        /// </summary>
        public static string GetNumberString(int i, int cellWidth) {
            string s = "" + i;
            int maxDigits = cellWidth / 5;
            if (s.Length <= maxDigits) return s;
            return s.Substring(s.Length - maxDigits, maxDigits);
        }

        private void PaintRowViewProteinGroup(int pgIndex, int pgStart, IGraphics graphics, int y, int height,
            IList<DisplayTrack> tracks) {
            // Group indices outside ProteinIds draw nothing.
            if (pgIndex < 0 || pgIndex >= SequenceWindow.ProteinIds.Length) return;
            string[] protGroup = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths[pgIndex];
            int tracksNumber = tracks.Count;
            for (int protIndex = 0; protIndex < protGroup.Length; protIndex++) {
                int p = protIndex;
                // Each earlier protein in the group takes tracksNumber cells, (tracksNumber - 1)
                // track gaps and one protein gap. With 3 tracks, CellHeight 12, track gap 2 and
                // protein gap 5, that is 45 pixels each, so protein 2 starts 90 pixels below
                // pgStart.
                int thisProtTotalHeight =
                    p * tracksNumber * SequenceWindow.CellHeight +
                    p * SequenceWindow.BetweenProteinsGap +
                    (tracksNumber - 1) * p * SequenceWindow.BetweenTracksGap;
                int thisProtRelStart = pgStart + thisProtTotalHeight;
                PaintRowViewProtein(protGroup[protIndex], protLens[protIndex], thisProtRelStart, graphics, y, height, tracks);
            }
        }

        private void PaintMainViewProteinGroup(int pgIndex, int pgStart, IGraphics g, int x, int y, int width, int height, IList<DisplayTrack> tracks) {
            string[] protGroup = SequenceWindow.ProteinIds[pgIndex];
            int[] protLens = SequenceWindow.ProteinLengths [pgIndex];
            int tracksNumber = tracks.Count;
            for (int protIndex = 0; protIndex < protGroup.Length; protIndex++) {
                int p = protIndex;
                // Uses the same per-protein offset as the row header, so labels and track
                // renderings line up row for row.
                int thisProtTotalHeight =
                    p * tracksNumber * SequenceWindow.CellHeight +
                    p * SequenceWindow.BetweenProteinsGap +
                    (tracksNumber - 1) * p * SequenceWindow.BetweenTracksGap;
                int thisProtRelStart = pgStart + thisProtTotalHeight;
                PaintMainViewProtein(pgIndex, p, protGroup[protIndex], protLens[protIndex], thisProtRelStart, g, x, y, width, height, tracks);
            }
        }

        private void PaintRowViewProtein(string protId, int protLen, int protStart, IGraphics graphics, int y,
            int height, IList<DisplayTrack> tracks) {
            // All track backgrounds are filled before any label is drawn, so a stripe for a later
            // track cannot paint over label text of an earlier one that reaches into it.
            for (int i = 0; i < tracks.Count; i++) {
                int trackRelStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * i;
                PaintRowViewProteinTrackBg(i, protId, protLen, trackRelStart, graphics, y, height, tracks[i]);
            }
            for (int i = 0; i < tracks.Count; i++) {
                int trackRelStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * i;
                PaintRowViewProteinTrack(i, protId, protLen, trackRelStart, graphics, y, height, tracks[i]);
            }
            // The protein ends after tracks.Count steps of cell height plus track gap. The +1 and
            // -1 cancel, so the black separator lies exactly at that end in viewport coordinates.
            int protRelEnd = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * tracks.Count;
            int protY = protRelEnd - y + 1; 
            graphics.DrawLine(Pens2.Black, 0.0f, protY - 1, control.RowHeaderWidth, protY - 1);
        }

        private void PaintMainViewProtein(int protGroupInd, int protInd, string protId, int protLen, int protStart, IGraphics g, int x, int y,
            int width, int height, IList<DisplayTrack> tracks) {
            // Backgrounds come first, then track content, for the same layering reason as in the
            // row header.
            for (int i = 0; i < tracks.Count; i++) {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * i;
                PaintMainViewProteinTrackBg(i, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[i]);
            }
            for (int i = 0; i < tracks.Count; i++) {
                int trackStart = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * i;
                PaintMainViewProteinTrack(i, protGroupInd, protInd, protId, protLen, trackStart, g, x, y, width, height, tracks[i]);
            }
            int protEnd = protStart + (SequenceWindow.CellHeight + SequenceWindow.BetweenTracksGap) * tracks.Count;
            int protSep = protEnd - y + 1;
            g.DrawLine(Pens2.Black, 0.0f, protSep - 1, control.Width1, protSep - 1);
        }

        private void PaintMainViewProteinTrackBg(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart, IGraphics g,
          int x, int y, int width, int height, DisplayTrack track) {
            int relProtStart = trackStart - y;
            // Even-numbered tracks are shaded across the visible width, matching the row-header
            // stripes.
            if (trackInd % 2 == 0) {
                g.FillRectangle(oddBgBrush, 0, relProtStart, width, SequenceWindow.CellHeight);
            }
        }

        private void PaintMainViewProteinTrack(int trackInd, int protGroupInd, int protInd, string protId, int protLen, int trackStart, IGraphics g,
          int x, int y, int width, int height, DisplayTrack track) {
            int relProtStart = trackStart - y;
            // The columns covered by the viewport are computed as in the column header. They are
            // handed to the track with the horizontal offset and the viewport-relative top, and
            // DisplayTrack.RenderTrack does the drawing.
            int min = x / SequenceWindow.CellWidth;
            int max = (x + width) / SequenceWindow.CellWidth;
            if (min >= 0) {
                track.RenderTrack(protGroupInd, protInd, g, SequenceWindow, min, max, x, relProtStart);
            }
        }

        private void PaintRowViewProteinTrack(int trackInd, string protId, int protLen, int trackStart, IGraphics g, int y, int height, DisplayTrack track) {
            int relProtStart = trackStart - y;
            // The label is the protein id followed by the track title, drawn one pixel above the
            // row top.
            g.DrawString(protId + " " + track.Title, rowHeaderFont, Brushes2.Black, 0, relProtStart - 1);
        }

        private void PaintRowViewProteinTrackBg(int trackInd, string protId, int protLen, int trackStart, IGraphics g, int y, int height, DisplayTrack track) {
            int relProtStart = trackStart - y;
            if (trackInd % 2 == 0) {
                g.FillRectangle(oddBgBrush, 0, relProtStart, control.RowHeaderWidth, SequenceWindow.CellHeight);
            }
        }

        /// <summary>
        /// The interface's key, background-image and resize hooks do nothing here, because each
        /// paint callback reads its layout from SequenceWindow afresh.
        /// </summary>
        public void ProcessCmdKey(BaseLibS.Graph.Keys2 keyData) { }
        public void InvalidateBackgroundImages() { }
        public void OnSizeChanged() { }
    }
}
