/*
 * Defines the fixed column layouts for per-element feature tables, keyed by "S", "O" and "H". For
 * each element, the tab-separated header, the column-index dictionary and the feature list all use
 * the same feature names, so a name can be carried from one table to another. The first four
 * columns are always the sequence, atomic composition, charge and scan number; the peak features
 * follow in header order. Any renamed feature has to be renamed in every table at once, or lookups
 * by name will miss.
 */
using System.Collections.Generic;

namespace MsLib.Peaks
{
    /// <summary>
    /// 元素数ごとのfeature．
    /// </summary>
    public static class ElementSpecificFeatures
    {
        /// <summary>
        /// Tab-separated header line for each element's table, with a trailing tab after the last
        /// column. The S layout has 21 columns, the O layout 26 and the H layout 6. The O layout
        /// adds the pm+1 peak features between the pm and pm+2 blocks.
        /// </summary>
        public static readonly Dictionary<string, string> element2IndependentFeatureHeader =
            new Dictionary<string, string>
        {
            {"S", "sequence\tatomic composition\tcharge\tscan number\tmass center pm\tstddev pm\theight pm\tskewness pm\tkurtosis pm\tmass center pm+2\tstddev pm+2\theight pm+2\tskewness pm+2\tkurtosis pm+2\tD mass center pmpm+2\tD stddev pmpm+2\tD height pmpm+2\tD skewness pmpm+2\tD kurtosis pmpm+2\tMDF\tX+2/X+1\t"},
            { "O", "sequence\tatomic composition\tcharge\tscan number\tmass center pm\tstddev pm\theight pm\tskewness pm\tkurtosis pm\tmass center pm+1\tstddev pm+1\tD height pmpm+1\tD skewness pmpm+1\tD kurtosis pmpm+1\tmass center pm+2\tstddev pm+2\theight pm+2\tskewness pm+2\tkurtosis pm+2\tD mass center pmpm+2\tD stddev pmpm+2\tD height pmpm+2\tD skewness pmpm+2\tD kurtosis pmpm+2\tMDF\tX+2/X+1\t"},
            {"H", "sequence\tatomic composition\tcharge\tscan number\tmass center pm\tMDF\t"}
        };

        /// <summary>
        /// Every feature name in a fixed order: the pm, pm+1, pm+2 and D blocks, then MDF, X+2/X+1,
        /// the three per-element count-over-mass ratios, and finally charge. That gives 26 entries
        /// in all.
        /// </summary>
        public static readonly List<string> featureList = new List<string>()
        {
            "mass center pm", "stddev pm", "height pm", "skewness pm", "kurtosis pm", 
            "mass center pm+1", "stddev pm+1", "D height pmpm+1", "D skewness pmpm+1",
            "D kurtosis pmpm+1", "mass center pm+2", "stddev pm+2", "height pm+2", 
            "skewness pm+2", "kurtosis pm+2", "D mass center pmpm+2", "D stddev pmpm+2", 
            "D height pmpm+2", "D skewness pmpm+2", "D kurtosis pmpm+2", "MDF", "X+2/X+1", 
            "#S/mass center pm", "#O/mass center pm", "#H/mass center pm", "charge"
        };

        /// <summary>
        /// Column positions for the sulfur layout. Indices 0 to 20 match the S header exactly; the
        /// count-ratio and count entries sit past the header's last column.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForSulfur = new Dictionary<string, int>
        {
            {"sequence", 0},
            {"atomic composition", 1},
            {"charge", 2},
            {"scan number", 3},
            {"mass center pm", 4},
            {"stddev pm", 5},
            {"height pm", 6},
            {"skewness pm", 7},
            {"kurtosis pm", 8},
            {"mass center pm+2", 9},
            {"stddev pm+2", 10},
            {"height pm+2", 11},
            {"skewness pm+2", 12},
            {"kurtosis pm+2", 13},
            {"D mass center pmpm+2", 14},
            {"D stddev pmpm+2", 15},
            {"D height pmpm+2", 16},
            {"D skewness pmpm+2", 17},
            {"D kurtosis pmpm+2", 18},
            {"MDF", 19},
            {"X+2/X+1", 20},
            {"#S/mass center pm", 21},
            {"#S", 22},
            {"#O/mass center pm", 21},
            {"#O", 22}
        };

        /// <summary>
        /// Column positions for the oxygen layout. Indices 0 to 25 match the O header; "#S/mass
        /// center pm", "#S", "#O/mass center pm" and "#O" take 26 to 29.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForOxygen = new Dictionary<string, int>
        {
            {"sequence", 0},
            {"atomic composition", 1},
            {"charge", 2},
            {"scan number", 3},
            {"mass center pm", 4},
            {"stddev pm", 5},
            {"height pm", 6},
            {"skewness pm", 7},
            {"kurtosis pm", 8},
            {"mass center pm+1", 9},
            {"stddev pm+1", 10},
            {"D height pmpm+1", 11},
            {"D skewness pmpm+1", 12},
            {"D kurtosis pmpm+1", 13},
            {"mass center pm+2", 14},
            {"stddev pm+2", 15},
            {"height pm+2", 16},
            {"skewness pm+2", 17},
            {"kurtosis pm+2", 18},
            {"D mass center pmpm+2", 19},
            {"D stddev pmpm+2", 20},
            {"D height pmpm+2", 21},
            {"D skewness pmpm+2", 22},
            {"D kurtosis pmpm+2", 23},
            {"MDF", 24},
            {"X+2/X+1", 25},
            {"#S/mass center pm", 26},
            {"#S", 27},
            {"#O/mass center pm", 28},
            {"#O", 29}
        };

        /// <summary>
        /// Column positions for the hydrogen layout. Indices 0 to 5 match the H header; "#H/mass
        /// center pm" and "#H" take 6 and 7, past the header's last column.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForHydrogen = new Dictionary<string, int>
        {
            {"sequence", 0},
            {"atomic composition", 1},
            {"charge", 2},
            {"scan number", 3},
            {"mass center pm", 4},
            {"MDF", 5},
            {"#H/mass center pm", 6},
            {"#H", 7}
        };

        /// <summary>
        /// Peak features used for each element: the header's feature columns without the four
        /// identifier columns, plus that element's count-over-mass ratio. That gives 18 names for
        /// S, 23 for O and 3 for H.
        /// </summary>
        public static readonly Dictionary<string, List<string>> element2Feature =
            new Dictionary<string, List<string>>
        {
            {"S", new List<string>
            {
                "mass center pm", "stddev pm", "height pm", "skewness pm", 
                "kurtosis pm", "mass center pm+2", "stddev pm+2", 
                "height pm+2", "skewness pm+2", "kurtosis pm+2", 
                "D mass center pmpm+2", "D stddev pmpm+2", "D height pmpm+2", 
                "D skewness pmpm+2", "D kurtosis pmpm+2", "MDF", "X+2/X+1", 
                "#S/mass center pm"
            }},
            {"O", new List<string>
            {
                "mass center pm", "stddev pm", "height pm", "skewness pm", 
                "kurtosis pm", "mass center pm+1", "stddev pm+1", 
                "D height pmpm+1", "D skewness pmpm+1", "D kurtosis pmpm+1", 
                "mass center pm+2", "stddev pm+2", "height pm+2", 
                "skewness pm+2", "kurtosis pm+2", "D mass center pmpm+2", 
                "D stddev pmpm+2", "D height pmpm+2", "D skewness pmpm+2", 
                "D kurtosis pmpm+2", "MDF", "X+2/X+1", "#O/mass center pm"
            }},
            { "H", new List<string>
            {
                "mass center pm", "MDF", "#H/mass center pm"
            }}
        };
    }
}
