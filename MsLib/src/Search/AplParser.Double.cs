using System;
using System.IO;

namespace MsLib.Search;

public partial class AplParser {
    /// <summary>
    /// As the overload with float intensities, for spectra that hold their intensities as double.
    /// </summary>
    public static void WriteBlock(TextWriter writer, double mz, Fragment.FragmentationTypeEnum fragmentation, int ch, string title,
        double[] masses, double[] intensities) {
        WriteBlock(writer, mz, fragmentation, ch, title, masses, Array.ConvertAll(intensities, x => (float) x));
    }

    /// <summary>
    /// As the overload with float intensities that appends the block to a buffer.
    /// </summary>
    public static void WriteBlock(AplBuffer writer, double mz, Fragment.FragmentationTypeEnum fragmentation, int ch, string title,
        double[] masses, double[] intensities) {
        WriteBlock(writer, mz, fragmentation, ch, title, masses, Array.ConvertAll(intensities, x => (float) x));
    }
}
