/*
 * Pairs an IHead with the underlying Stream it describes.
 */
using System.IO;

namespace Utils.Parsing.Ngs {
    public interface INgsStream {
        IHead Head { get; }
        Stream Stream { get; }
    }
}
