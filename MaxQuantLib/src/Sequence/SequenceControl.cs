/*
 * Holds the protein groups shown in a scrollable sequence panel and answers that panel's
 * per-protein queries for the data behind each track. UpdateSequenceDisplay loads the parallel
 * per-group arrays, the protein set and the display model, and it must run before any Get*Info
 * call, since those calls read them. Layout sizes come from CellWidth, CellHeight and the visible
 * track count, which is read from the tracks form on every use. The zoom buttons and the tracks
 * form change these inputs, and ProteinGroupStarts is recomputed whenever a height input changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Util;
using BaseLibS.Graph;
using MsLib.Data.Protein;
using MsLib.Sequence;
using BaseLib.Forms.Scroll;
using MsLib;

namespace MaxQuantLib.Sequence {
    public partial class SequenceControl : UserControl, ISequenceControl {
        /// <summary>
        /// Parallel arrays indexed by display position g (and protein p within the group).
        /// GroupIndices[g] is the group's index in the model; ProteinIds[g][p],
        /// ProteinLengths[g][p] and the others describe its proteins.
        /// </summary>
        public int[] GroupIndices { get; set; }
        public string[][] ProteinIds { get; set; }
        public int[][] PeptideIds { get; set; }
        public bool[][] Razor { get; set; }
        public int[][] ProteinLengths { get; set; }
        public int CellWidth { get; set; }
        internal int CellHeight { get; set; }
        /// <summary>
        /// Top pixel offset of each displayed group, filled by CalcProteinGroupStarts.
        /// </summary>
        internal int[] ProteinGroupStarts { get; set; }

        /// <summary>
        /// While alignment is null, Length falls back to the longest protein length rather than
        /// alignmentLength.
        /// </summary>
        private int[][] alignment;
        private int alignmentLength;

        private ProteinSet proteinSet;
        private ISequenceDisplayModel model;
        private readonly TracksSelectionForm tracksForm;
        private MultiProteinGroupPanel multiProteinGroupPanel;

        /// <summary>
        /// The panel gets a back reference to this control and the header sizes replace the
        /// designer values. The tracks form also gets a back reference, so its add and remove
        /// buttons can call TracksChanged.
        /// </summary>
        public SequenceControl() {
            InitializeComponent();
            multiProteinGroupPanel = new MultiProteinGroupPanel();
            multiProteinGroupPanelControl.Client = multiProteinGroupPanel;
            multiProteinGroupPanel.SequenceWindow = this;
            multiProteinGroupPanelControl.ColumnHeaderHeight = 20;
            multiProteinGroupPanelControl.RowHeaderWidth = 160;
            CellWidth = 6;
            CellHeight = 10;
            ResizeRedraw = true;
            tracksForm = new TracksSelectionForm {SequenceWindow = this};
        }

        /// <summary>
        /// Replaces all displayed data at once, clears any alignment, scrolls back to the origin
        /// and recomputes the group offsets for the new groups.
        /// </summary>
        public void UpdateSequenceDisplay(int[] groupIndices1, string[][] proteinIds1, int[][] pepIds1, bool[][] razor1, int[][] proteinLengths1,
                                          Func<ProteinSet> createProteinSet, ISequenceDisplayModel model1) {
            GroupIndices = groupIndices1;
            ProteinIds = proteinIds1;
            PeptideIds = pepIds1;
            Razor = razor1;
            ProteinLengths = proteinLengths1;
            alignment = null;
            alignmentLength = 0;
            proteinSet = createProteinSet();
            model = model1;
            multiProteinGroupPanelControl.VisibleX = 0;
            multiProteinGroupPanelControl.VisibleY = 0;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        /// <summary>
        /// protGroupInd is a display position, so it is mapped through GroupIndices before the
        /// model is asked for annotations.
        /// </summary>
        public KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd) {
            int groupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnn = model.GetProteinAnnotation(groupIndex, protInd);
            return new KnownModsTrackInfo(protAnn.ModTypesPsp, protAnn.ModPosPsp);
        }

        public PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd) {
            int groupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnn = model.GetProteinAnnotation(groupIndex, protInd);
            return new PfamDomainsTrackInfo(protAnn.PfamIds, protAnn.PfamNames, protAnn.PfamStart, protAnn.PfamEnd);
        }

        public UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title) {
            int groupIndex = GroupIndices[protGroupInd];
            ProteinAnnotation protAnn = model.GetProteinAnnotation(groupIndex, protInd);
            // Track rows are named "UniProt:" plus the feature name, so "UniProt:X" becomes "X"
            // before the feature type lookup. A type the protein lacks yields an empty track
            // instead of failing.
            if (title.StartsWith("UniProt:")) {
                title = title.Substring(title.IndexOf(':') + 1);
            }
            FeatureType type = FeatureType.GetFeatureType(title);
            List<UniprotFeature> features = protAnn.Features.ContainsKey(type) ? protAnn.Features[type] : new List<UniprotFeature>();
            return new UniprotFeatureTrackInfo(features.ToArray());
        }

        /// <summary>
        /// Maps each measured site to an absolute protein position. For every modification type and
        /// every site of the group, each supporting peptide is located in the protein sequence, and
        /// its offset is added to the site's position inside the peptide. For example, a peptide
        /// found at offset 10 with the site at 3 gives position 13. Decoys use an empty sequence,
        /// so no peptide matches and the result is empty.
        /// </summary>
        public MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd) {
            string proteinId = ProteinIds[protGroupInd][protInd];
            Protein protein = proteinSet.Get(proteinId);
            string proteinSeq = protein.Decoy ? "" : protein.AaSequence;
            int groupIndex = GroupIndices[protGroupInd];
            string[] measMods = model.GetInternalModifications();
            int numModTypes = measMods.Length;
            // Several peptides can cover the same site, and the set keeps each (type, position)
            // pair once.
            HashSet<Tuple<string, int>> modPosHash = new HashSet<Tuple<string, int>>();
            for (int mi = 0; mi < numModTypes; mi++) {
                string modType = measMods[mi];
                foreach (int site in model.GetSiteIdsForProteinGroup(groupIndex, mi)) {
                    List<int> peptideIds = model.GetPeptideIdsForSite(site, mi);
                    List<int> posInPep = model.GetPositionsWithinPepForSite(site, mi);
                    for (int i = 0; i < peptideIds.Count; i++) {
                        int peptideId = peptideIds[i];
                        int relPos = posInPep[i];
                        string peptideSeq = model.GetPeptideSequenceAt(peptideId);
                        if (string.IsNullOrEmpty(peptideSeq)) {
                            continue;
                        }
                        // Only the first occurrence counts, so a peptide that occurs twice in the
                        // protein is placed at its first match.
                        int offset = proteinSeq.IndexOf(peptideSeq, StringComparison.InvariantCulture);
                        if (offset < 0) {
                            continue;
                        }
                        int absPos = relPos + offset;
                        modPosHash.Add(new Tuple<string, int>(modType, absPos));
                    }
                }
            }
            // Splits the pairs into two parallel arrays, so modTypes[k] belongs with
            // modPositions[k].
            string[] modTypes = new string[modPosHash.Count];
            int[] modPositions = new int[modPosHash.Count];
            Tuple<string, int>[] modArray = ArrayUtils.ToArray(modPosHash);
            for (int mi = 0; mi < modTypes.Length; mi++) {
                modTypes[mi] = modArray[mi].Item1;
                modPositions[mi] = modArray[mi].Item2;
            }
            return new MeasuredModsTrackInfo(modTypes, modPositions);
        }

        /// <summary>
        /// pepIds and razor1 are parallel. Peptides that are empty or not found are skipped, so the
        /// result arrays can be shorter than pepIds. The razor flag is still taken by the original
        /// index i, which keeps each flag with its peptide.
        /// </summary>
        public SequenceTrackInfo GetSequenceInfo(string protId, int[] pepIds, bool[] razor1) {
            Protein protein = proteinSet.Get(protId);
            string protSeq = protein.Decoy ? "" : protein.AaSequence;
            List<int> posList = new List<int>();
            List<int> lenList = new List<int>();
            List<bool> uniqueGroupList = new List<bool>();
            List<bool> uniqueProteinList = new List<bool>();
            List<bool> razorList = new List<bool>();
            for (int i = 0; i < pepIds.Length; i++) {
                int pepIndex = pepIds[i];
                string pepSeq = model.GetPeptideSequenceAt(pepIndex);
                if (string.IsNullOrEmpty(pepSeq)) {
                    continue;
                }
                int pos = protSeq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                if (pos < 0) {
                    continue;
                }
                posList.Add(pos);
                lenList.Add(pepSeq.Length);
                uniqueGroupList.Add(model.PeptideIsUniqueGroup(pepIndex));
                uniqueProteinList.Add(model.PeptideIsUniqueProtein(pepIndex));
                razorList.Add(razor1[i]);
            }
            return new SequenceTrackInfo(protSeq, posList.ToArray(), lenList.ToArray(), uniqueGroupList.ToArray(), uniqueProteinList.ToArray(),
                                         razorList.ToArray());
        }

        public DisplayTrack[] GetTracks() {
            return tracksForm.GetTracks();
        }

        private bool IsAligned {
            get { return alignment != null; }
        }

        private int TrackCount {
            get { return tracksForm.TrackCount; }
        }

        /// <summary>
        /// Maximum over all proteins in all groups, or 0 when no data is loaded.
        /// </summary>
        private int LongestProteinLength {
            get {
                if (ProteinLengths == null) {
                    return 0;
                }
                int max = 0;
                foreach (int[] lens in ProteinLengths) {
                    foreach (int len in lens) {
                        if (len > max) {
                            max = len;
                        }
                    }
                }
                return max;
            }
        }

        /// <summary>
        /// Total proteins across all groups; each one takes up TrackCount rows.
        /// </summary>
        private int ProteinCount {
            get {
                if (ProteinIds == null) {
                    return 0;
                }
                int count = 0;
                foreach (string[] proteinIds in ProteinIds) {
                    count += proteinIds.Length;
                }
                return count;
            }
        }

        internal int BetweenProteinsGap {
            get { return 1; }
        }

        internal int BetweenTracksGap {
            get { return 0; }
        }

        private int Length {
            get { return IsAligned ? alignmentLength : LongestProteinLength; }
        }

        /// <summary>
        /// Example: 500 residue columns at CellWidth 6 give 3000 pixels.
        /// </summary>
        internal int TotalWidth {
            get { return Length*CellWidth; }
        }

        /// <summary>
        /// Example: with 3 proteins, 4 tracks and CellHeight 10, the height is 3*4*10 + 2*1 + 0 =
        /// 122. Zero proteins or zero tracks returns 0 directly, which keeps the (count - 1) gap
        /// terms from going negative.
        /// </summary>
        internal int TotalHeight {
            get {
                int proteinCount = ProteinCount;
                if (proteinCount == 0) {
                    return 0;
                }
                int trackCount = TrackCount;
                if (trackCount == 0) {
                    return 0;
                }
                return proteinCount*trackCount*CellHeight + (proteinCount - 1)*BetweenProteinsGap +
                       (trackCount - 1)*proteinCount*BetweenTracksGap;
            }
        }

        /// <summary>
        /// The first group starts at 0, and each later start adds the height of the group before
        /// it, using the TotalHeight formula without an extra gap between groups. Example: if group
        /// 0 has 2 proteins and 4 tracks at CellHeight 10, its height is 80 + 1 = 81, so group 1
        /// starts at 81. The result depends on TrackCount and CellHeight, so it must be recomputed
        /// when either changes.
        /// </summary>
        private void CalcProteinGroupStarts() {
            if (GroupIndices == null) {
                return;
            }
            ProteinGroupStarts = new int[GroupIndices.Length];
            for (int i = 1; i < ProteinGroupStarts.Length; i++) {
                int trackCount = TrackCount;
                int proteinCount = ProteinIds[i - 1].Length;
                int groupHeight = proteinCount*trackCount*CellHeight + (proteinCount - 1)*BetweenProteinsGap +
                                  (trackCount - 1)*proteinCount*BetweenTracksGap;
                ProteinGroupStarts[i] = ProteinGroupStarts[i - 1] + groupHeight;
            }
        }

        /// <summary>
        /// Called by the tracks form after visibility edits. The scroll is reset because total
        /// height and group offsets may have shrunk.
        /// </summary>
        internal void TracksChanged() {
            multiProteinGroupPanelControl.VisibleX = 0;
            multiProteinGroupPanelControl.VisibleY = 0;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        private void ExportButtonClick(object sender, EventArgs e) {
            Printing.PrintFullSize(multiProteinGroupPanelControl, "ProteinFeatures");
        }

        /// <summary>
        /// Horizontal zoom changes only widths, so the group offsets stay valid and are not
        /// recomputed.
        /// </summary>
        private void ZoomInHorizButtonClick(object sender, EventArgs e) {
            CellWidth += 1;
            Invalidate(true);
        }

        /// <summary>
        /// CellWidth never drops below 1 pixel.
        /// </summary>
        private void ZoomOutHorizButtonClick(object sender, EventArgs e) {
            if (CellWidth == 1) {
                return;
            }
            CellWidth -= 1;
            Invalidate(true);
        }

        /// <summary>
        /// CellHeight feeds the group offsets, so they are recomputed before repainting.
        /// </summary>
        private void ZoomInVertButtonClick(object sender, EventArgs e) {
            CellHeight += 1;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        private void ZoomOutVertButtonClick(object sender, EventArgs e) {
            if (CellHeight == 1) {
                return;
            }
            CellHeight -= 1;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        /// <summary>
        /// Fills the tracks table; GetTracks reads its first four rows by position, so this must
        /// run before tracks are requested.
        /// </summary>
        public void Init(FeatureType[] allFeatureTypes1) {
            tracksForm.Init(allFeatureTypes1);
        }

        /// <summary>
        /// The form only hides when closed, so showing it again keeps earlier choices.
        /// </summary>
        private void TracksButtonClick(object sender, EventArgs e) {
            tracksForm.Visible = true;
        }
    }
}
