using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// A scrollable view made of a corner, a column header, a row header and a main view. The
    /// model registers paint callbacks; coordinates passed to them are the scrolled offsets and
    /// visible extents in pixels.
    /// </summary>
    public interface ICompoundScrollableControl {
        /// <summary>(g, x, width)</summary>
        Action<IGraphics, int, int> OnPaintColumnHeaderView { get; set; }
        /// <summary>(g, y, height)</summary>
        Action<IGraphics, int, int> OnPaintRowHeaderView { get; set; }
        Action<IGraphics> OnPaintCornerView { get; set; }
        /// <summary>(g, x, y, width, height, isOverview)</summary>
        Action<IGraphics, int, int, int, int, bool> OnPaintMainView { get; set; }
        Func<int> TotalWidth { get; set; }
        Func<int> TotalHeight { get; set; }
        int ColumnHeaderHeight { get; set; }
        int RowHeaderWidth { get; set; }
        /// <summary>Visible width of the main view in pixels.</summary>
        int Width1 { get; }
    }
}
