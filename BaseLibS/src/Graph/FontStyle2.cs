/*
 * Font style flags that combine, e.g. Bold | Italic gives 3.
 */
using System;

namespace BaseLibS.Graph {
    [Flags]
    public enum FontStyle2 {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8
    }
}
