/*
 * Holds one numbered slice of a peak list. The constructor loads per-peak index arrays (center
 * m/z, intensity, time bounds, byte offsets) from the slice's index file. Single peaks are then
 * read on demand from the matching data file through one lazily opened BinaryReader. GetPeak seeks
 * to a stored offset, while NextPeak reads on from wherever the reader stands.
 */
using System.IO;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MsLib.Util;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakListLayerTimsSlice
    {
        internal string basePath;
        internal int index;
        private BinaryReader dataReader;
        private readonly string dataPath;

        public PeakListLayerTimsSlice(string basePath, int index)
        {
            this.basePath = basePath;
            this.index = index;

            // The data file and the index file share the basePath_index_ prefix and differ only in
            // suffix.
            dataPath = basePath + "_" + index + "_" + Suffix.peaks;
            SetIndexData();
        }

        public double[] CenterMz { get; set; }
        public double[] Intensities { get; set; }
        public long[] FilePos { get; set; }
        public double[] MinTimes { get; set; }
        public double[] MaxTimes { get; set; }

        internal void SetIndexData()
        {
            MsUtil.ReadData(out double[] mzs, out long[] posArray, out double[] intensities, out double[] minRts,
                out double[] maxRts, basePath + "_" + index + "_" + Suffix.peaksI, false, out double[] massErrors, out double[] scanNumberBegin);
            CenterMz = mzs;
            Intensities = intensities;
            MinTimes = minRts;
            MaxTimes = maxRts;
            // FilePos[i] is the absolute byte offset at which GetPeak starts reading peak i from
            // the data file.
            FilePos = posArray;
        }

        public void InitReader()
        {
            if (dataReader == null)
            {
                dataReader = FileUtils.GetBinaryReader(dataPath);
            }
            else
            {
                // An existing reader is rewound rather than reopened, so repeated GetPeak calls
                // reuse one file handle.
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
        }

        public void DisposeReader()
        {
            dataReader?.Close();
            // Clearing the field lets a later InitReader or GetPeak open the file again.
            dataReader = null;
        }

        public Peak GetPeak(int ind)
        {
            InitReader();
            dataReader.BaseStream.Seek(FilePos[ind], SeekOrigin.Begin);
            return new Peak(dataReader);
        }

        /// <summary>
        /// Requires an open reader from InitReader or GetPeak, since dataReader is otherwise null
        /// here.
        /// </summary>
        public Peak NextPeak()
        {
            return new Peak(dataReader);
        }
    }
}
