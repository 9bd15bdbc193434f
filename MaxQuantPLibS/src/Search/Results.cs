using System.IO;
using BaseLibS.Util;

namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// The numbers of MS/MS spectra that went into the search per kind of precursor (single peak,
    /// isotope cluster, label multiplet) for one raw file, kept in the file's .res file. Opened
    /// from the path alone the counts are read when first asked for (0 while the file does not
    /// exist).
    /// </summary>
    public class Results
    {
        private readonly string file;
        private bool loaded;
        private int singlePeakCount;
        private int isotopeCount;
        private int multipletCount;

        public Results(string file)
        {
            this.file = file;
        }

        public Results(string file, int singlePeakCount, int isotopeCount, int multipletCount)
        {
            this.file = file;
            this.singlePeakCount = singlePeakCount;
            this.isotopeCount = isotopeCount;
            this.multipletCount = multipletCount;
            loaded = true;
        }

        public int SinglePeakCount
        {
            get
            {
                Load();
                return singlePeakCount;
            }
        }

        public int IsotopeCount
        {
            get
            {
                Load();
                return isotopeCount;
            }
        }

        public int MultipletCount
        {
            get
            {
                Load();
                return multipletCount;
            }
        }

        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(file);
            writer.Write(singlePeakCount);
            writer.Write(isotopeCount);
            writer.Write(multipletCount);
            writer.Close();
        }

        /// <summary>
        /// Drops the counts; they are read from the file again when next asked for.
        /// </summary>
        public void Dispose()
        {
            loaded = false;
            singlePeakCount = 0;
            isotopeCount = 0;
            multipletCount = 0;
        }

        private void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            if (!File.Exists(file))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(file);
            singlePeakCount = reader.ReadInt32();
            isotopeCount = reader.ReadInt32();
            multipletCount = reader.ReadInt32();
            reader.Close();
        }
    }
}
