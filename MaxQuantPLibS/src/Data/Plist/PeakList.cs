/*
 * Sets up the on-disk peak list for one raw file as two polarity layers, one under a "p0"
 * subfolder and one under "n0", and returns the matching layer by ion mode. Dispose releases both
 * layers.
 */
using System.IO;
using MaxQuantLibS.Data;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakList : System.IDisposable
    {
        private PeakListLayer posLayer;
        private PeakListLayer negLayer;

        public PeakList(string rawFileFolder, string rawFileName)
        {
            var posFolder = Path.Combine(rawFileFolder, rawFileName, "p0");
            var negFolder = Path.Combine(rawFileFolder, rawFileName, "n0");
            var posPath = Path.Combine(posFolder, rawFileName);
            var negPath = Path.Combine(negFolder, rawFileName);
            // Both folders are created before the layers are constructed, so neither layer is
            // given a path whose folder is missing.
            if (!Directory.Exists(posFolder))
            {
                Directory.CreateDirectory(posFolder);
            }
            if (!Directory.Exists(negFolder))
            {
                Directory.CreateDirectory(negFolder);
            }
            posLayer = new PeakListLayer(posPath);
            negLayer = new PeakListLayer(negPath);
        }

        public PeakListLayer GetLayer(bool positiveMode)
        {
            return positiveMode ? posLayer : negLayer;
        }

        public void Dispose()
        {
            // Setting the fields to null after disposing makes a second Dispose call a no-op, and
            // GetLayer returns null afterwards.
            posLayer?.Dispose();
            posLayer = null;
            negLayer?.Dispose();
            negLayer = null;
        }
    }
}
