/*
 * Extracts intensity traces over retention time for a list of masses from one raw file and returns
 * them as a matrix through a temporary file. The constructor stores the settings and picks the
 * temp path. GetArguments turns the mass array into one semicolon-joined string, and Calculation
 * parses everything back. GetMassTraces then picks an MS1 or MS2 layer, calls MsUtil.GetMassTraces
 * and writes the result. GetValues reads the matrix afterwards and deletes the file.
 */
using System;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Util;
using MaxQuantPLibS.Data;
using MaxQuantLibS.Data;
using MsLib.Raw;
using Utils.Util;

namespace MaxQuantPLibS.Work
{
    public class MassTraceValues : MaxQuantWorkDispatcher
    {
        private readonly string rawFilePath, tmpFileName;
        private readonly VisibleData visibleData;
        private readonly double minRt, rtStep, imsIndMin, imsIndMax, resolution;
        private readonly int rtCount;
        /// <summary>
        /// Sent to the calculation as one string joined with semicolons and split back in
        /// GetMassTraces.
        /// </summary>
        private readonly double[] masses;
        private readonly int blur;
        private readonly bool recalTimes, positiveMode, readCentroids;

        /// <summary>
        /// random only supplies the temp file suffix and is not kept, and this constructor always
        /// sets the base to ExternalProcess.
        /// </summary>
        public MassTraceValues(string rawFilePath, double minRt, double rtStep, int rtCount, double[] masses, int blur,
            VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids, Random3 random, double imsIndMin, 
            double imsIndMax, double resolution, bool dotNetCore)
            : base(1, 1, null, CalculationType.ExternalProcess, dotNetCore)
        {
            this.rawFilePath = rawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.masses = masses;
            this.blur = blur;
            this.visibleData = visibleData;
            this.recalTimes = recalTimes;
            this.positiveMode = positiveMode;
            this.readCentroids = readCentroids;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = resolution;
            // The name is "mtval" plus a random integer in the raw file's folder, without the data
            // type that GridValues adds.
            this.tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "mtval" + random.Next());
        }

        public MassTraceValues()
            : base(1, 1, null, CalculationType.ExternalProcess, false)
        {
        }

        /// <summary>
        /// Reads the row count, the column count and then the doubles row by row, matching the
        /// writer in GetMassTraces, and then closes and deletes the file. It must follow a finished
        /// Calculation.
        /// </summary>
        public double[,] GetValues()
        {
            BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
            int rowCount = reader.ReadInt32();
            int columnCount = reader.ReadInt32();
            var x = new double[rowCount, columnCount];
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = 0; j < columnCount; j++)
                {
                    x[i, j] = reader.ReadDouble();
                }
            }
            reader.Close();
            File.Delete(tmpFileName);
            return x;
        }

        public override void Calculation(string[] args)
        {
           
            // Indices mirror GetArguments: args[4] is the joined mass string and args[10] the temp
            // file name.
            GetMassTraces(args[0], Parser.Double(args[1]), Parser.Double(args[2]), Int32.Parse(args[3]), args[4], Int32.Parse(args[5]),
                (VisibleData)Enum.Parse(typeof(VisibleData), args[6]), Boolean.Parse(args[7]), 
                Boolean.Parse(args[8]), Boolean.Parse(args[9]), args[10], Parser.Double(args[11]), Parser.Double(args[12]), Parser.Double(args[13]));
        }

        private static void GetMassTraces(string rawFileName, double minRt, double rtStep, int rtCount, string m, int blur,
            VisibleData visibleData, bool positiveMode, bool recalTimes, bool readCentroids, string tmpFileName, double imsIndMin, 
            double imsIndMax, double resolution)
        {
            RunLayer runLayer = new Run(rawFileName).GetLayer(positiveMode);
           
            // An empty string gives zero masses rather than one empty entry for Parser.Double to
            // read.
            string[] ms = (m.Length > 0) ? m.Split(';') : new string[0];
            double[] masses = new double[ms.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = Parser.Double(ms[i]);
            }
            IRawLayer rawFileLayer;
            if (visibleData == VisibleData.ms)
            {
                // Both bounds negative means no ion mobility window, as in GridValues.
                if (imsIndMin < 0 && imsIndMax < 0)
                {
                    rawFileLayer = new RawLayerMs1(runLayer.RawFileLayer); 
                }
                else
                { 
                    // Uses the first and last masses as the window bounds. These cover every mass
                    // only when the masses are in ascending order, and this branch needs at least
                    // one mass.
                    rawFileLayer = new RawLayerMs1TimsWindowSummedFrames(runLayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, masses[0], masses[masses.Length - 1]);
                }
            }
            else
            { 
                // Any visibleData other than ms reads MS2 scans.
                rawFileLayer = new RawLayerMs2(runLayer.RawFileLayer);
            }
            double[,] values = MsUtil.GetMassTraces(rawFileLayer, runLayer.PeakListLayer, minRt, rtStep, rtCount, masses, blur, visibleData, recalTimes, readCentroids);
            
            // Uses the same layout as GridValues.WriteMatrix: two Int32 dimensions, then the
            // doubles row by row.
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
            writer.Write(values.GetLength(0));
            writer.Write(values.GetLength(1));
            for (int i = 0; i < values.GetLength(0); i++)
            {
                for (int j = 0; j < values.GetLength(1); j++)
                {
                    writer.Write(values[i, j]);
                }
            }
            writer.Close();
            // The run is disposed only after the file has been written and closed.
            runLayer.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {rawFilePath, minRt, rtStep, rtCount, StringUtils.Concat(";", masses), blur,
                 visibleData, positiveMode, recalTimes, readCentroids, tmpFileName, imsIndMin, imsIndMax, resolution};
        }

        protected override int Id
        {
            get { return 76; }
        }

        protected override string MessagePrefix
        {
            get { return "Get mass traces"; }
        }
    }
}
