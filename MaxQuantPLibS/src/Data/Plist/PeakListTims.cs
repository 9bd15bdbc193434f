/*
 * Pairs two peak-list layers for one raw file, one per polarity. The positive layer lives in a p0
 * subfolder and the negative layer in an n0 subfolder, both under rawFileFolder/rawFileName, and
 * each layer uses rawFileName inside its folder as its base path. The folders are created if
 * missing, and Dispose releases both layers.
 */
using System;
using System.IO;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakListTims: IDisposable
    {
        private PeakListLayerTims posLayer;
        private PeakListLayerTims negLayer;

        public PeakListTims(string rawFileFolder, string rawFileName) : this(rawFileFolder, rawFileName, true)
        {
        }

        public PeakListTims(string rawFileFolder, string rawFileName, bool init)
        {
            string posPath = Path.Combine(rawFileFolder, rawFileName, "p0");
            string negPath = Path.Combine(rawFileFolder, rawFileName, "n0");

            string posFile = Path.Combine(posPath, rawFileName);
            string negFile = Path.Combine(negPath, rawFileName);

            // Directory.CreateDirectory also creates any missing parent folders, such as
            // rawFileFolder/rawFileName.
            if (!Directory.Exists(posPath)) Directory.CreateDirectory(posPath);
            if (!Directory.Exists(negPath)) Directory.CreateDirectory(negPath);

            posLayer = new PeakListLayerTims(posFile, init);
            negLayer = new PeakListLayerTims(negFile, init);
        }

        /// <summary>
        /// Returns null for either polarity once Dispose has run.
        /// </summary>
        public PeakListLayerTims GetLayer(bool positiveMode)
        {
            return positiveMode ? posLayer : negLayer;
        }

        public void Dispose()
        {
            posLayer?.Dispose();
            posLayer = null;
            negLayer?.Dispose();
            negLayer = null;
        }
    }
}
