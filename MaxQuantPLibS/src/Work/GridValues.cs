/*
 * Computes a two-dimensional intensity grid over retention time and mass for one raw file and
 * hands the matrix back through a temporary file rather than in memory. The constructor stores
 * every setting and chooses a temp path next to the raw file. GetArguments serializes those
 * settings, and Calculation parses them back and calls GetValuesOnGrid. GetValuesOnGrid picks a
 * raw layer by VisibleData, fills the grid through MsUtil.GetValuesOnGrid and writes it with
 * WriteMatrix. The caller then calls GetValues, which reads the matrix and deletes the file
 * through TryClose. GetRawFileLayer is also public and chooses an MS1 view from resolution
 * settings.
 */
using System;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Util;
using MaxQuantPLibS.Data;
using MaxQuantLibS.Data;
using MsLib.Raw;
using Utils;
using Utils.Util;

namespace MaxQuantPLibS.Work
{
    public class GridValues : MaxQuantWorkDispatcher
    {
        /// <summary>
        /// tmpFileName is built once in the constructor and shared by the writing side, which gets
        /// it as args[12], and the reading side, GetValues and TryClose.
        /// </summary>
        private readonly string rawFilePath, tmpFileName;
        private readonly VisibleData visibleData;
        private readonly double minRt, rtStep;
        private readonly int rtCount;
        private readonly double minMass, massStep;
        private readonly int massCount, blur;
        private readonly bool positiveMode;
        private readonly int iresolution, nresolution;
        private readonly bool recalMasses, recalTimes, readCentroids;

        /// <summary>
        /// Kept as a field so that TryClose can close a reader that GetValues left open if reading
        /// threw partway.
        /// </summary>
        private BinaryReader reader;
        /// <summary>
        /// In the ms case, imsIndMin and imsIndMax both negative means no ion mobility window;
        /// otherwise the values are rounded to integer indices where used.
        /// </summary>
        private readonly double imsIndMin, imsIndMax, resolution;
        private readonly bool neucodeInSilicoLowRes;
        private readonly double neucodeResolution;
        private readonly bool neucodeResolutionInMda;
        private readonly int diaIndex;

        /// <summary>
        /// random is used only once, for the temp file suffix, and is not stored.
        /// </summary>
        public GridValues(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep,
            int massCount, int blur, VisibleData visibleData, bool positiveMode, int iresolution, int nresolution, bool recalMasses,
            bool recalTimes, bool readCentroids, Random3 random, double imsIndMin, double imsIndMax, double resolution, bool neucodeInSilicoLowRes,
            double neucodeResolution, bool neucodeResolutionInMda, bool dotNetCore, int diaIndex)
            : base(1, 1, null, BuildType.calculationType, dotNetCore)
        {
            this.rawFilePath = rawFilePath;
            this.minRt = minRt;
            this.rtStep = rtStep;
            this.rtCount = rtCount;
            this.minMass = minMass;
            this.massStep = massStep;
            this.massCount = massCount;
            this.blur = blur;
            this.visibleData = visibleData;
            this.positiveMode = positiveMode;
            this.iresolution = iresolution;
            this.nresolution = nresolution;
            this.recalMasses = recalMasses;
            this.recalTimes = recalTimes;
            this.readCentroids = readCentroids;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = resolution;
            this.neucodeInSilicoLowRes = neucodeInSilicoLowRes;
            this.neucodeResolution = neucodeResolution;
            this.neucodeResolutionInMda = neucodeResolutionInMda;
            this.diaIndex = diaIndex;
            // Example: a raw file in folder D with visibleData ms gives D/gvalms followed by a
            // random integer. Two grids for the same raw file and data type differ only by that
            // suffix.
            this.tmpFileName = Path.Combine(Path.GetDirectoryName(rawFilePath), "gval" + visibleData + random.Next());
        }

        /// <summary>
        /// All fields stay at their defaults here, so only Calculation, which works from args
        /// alone, is usable.
        /// </summary>
        public GridValues()
            : base(1, 1, null, CalculationType.ExternalProcess, false)
        {
        }

        /// <summary>
        /// Reads the layout that WriteMatrix produces: the row count, the column count, then the
        /// values row by row. It must follow a completed Calculation for the same tmpFileName.
        /// </summary>
        public double[,] GetValues()
        {
            reader = FileUtils.GetBinaryReader(tmpFileName);
            int rowCount = reader.ReadInt32();
            int columnCount = reader.ReadInt32();
            double[,] x = new double[rowCount, columnCount];
            // The row-major loops must match those in WriteMatrix; any other order would scramble
            // the values.
            for (int i = 0; i < rowCount; i++)
            {
                for (int j = 0; j < columnCount; j++)
                {
                    x[i, j] = reader.ReadDouble();
                }
            }
            // Closes the reader and deletes the temp file, so a written grid can be read only
            // once.
            TryClose();
            return x;
        }


        /// <summary>
        /// Can also be called on its own to discard a grid; when no reader is open, only the delete
        /// is attempted.
        /// </summary>
        public void TryClose()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
            // A failure to delete, for example when the file is missing, is swallowed.
            try
            {
                File.Delete(tmpFileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Argument indices follow GetArguments exactly. args[8] is parsed by enum name, and
        /// args[12], the temp file name, passes through as a string.
        /// </summary>
        public override void Calculation(string[] args)
        {
            // An OverflowException, for instance from Int32.Parse on an out-of-range count, is
            // caught here and not rethrown.
            try
            {
                GetValuesOnGrid(args[0], Parser.Double(args[1]), Parser.Double(args[2]), Int32.Parse(args[3]), Parser.Double(args[4]),
                    Parser.Double(args[5]), Int32.Parse(args[6]), Int32.Parse(args[7]), (VisibleData)Enum.Parse(typeof(VisibleData), args[8]),
                    Boolean.Parse(args[9]), Int32.Parse(args[10]), Int32.Parse(args[11]), args[12], Boolean.Parse(args[13]), Boolean.Parse(args[14]),
                    Boolean.Parse(args[15]), Parser.Double(args[16]), Parser.Double(args[17]), Parser.Double(args[18]), Boolean.Parse(args[19]),
                    Parser.Double(args[20]), Boolean.Parse(args[21]), Int32.Parse(args[22]));
            }
            catch (OverflowException)
            {
            }
        }

        /// <summary>
        /// Opens the run for the requested polarity, wraps its raw layer according to visibleData,
        /// computes the grid and writes it to tmpFileName before disposing the run.
        /// </summary>
        private static void GetValuesOnGrid(string rawFilePath, double minRt, double rtStep, int rtCount, double minMass, double massStep,
            int massCount, int blur, VisibleData visibleData, bool positiveMode, int iresolution, int nresolution, string tmpFileName, bool recalMasses, bool recalTimes,
            bool readCentroids, double imsIndMin, double imsIndMax, double resolution, bool neucodeInSilicoLowRes, double neucodeResolution, bool neucodeResolutionInMda,
            int diaIndex)
        {
            RunLayer runLayer = new Run(rawFilePath).GetLayer(positiveMode);
            IRawLayer rawFileLayer;
            switch (visibleData)
            {
                case VisibleData.ms:
                    if (imsIndMin < 0 && imsIndMax < 0) // no TIMS access
                    {
                        rawFileLayer = GetRawFileLayer(runLayer.RawFileLayer, iresolution, nresolution, false, neucodeInSilicoLowRes, neucodeResolution, neucodeResolutionInMda);
                    }
                    else
                    { 
                        // The mass window ends at minMass + massStep * massCount. For example,
                        // minMass 300, massStep 0.5 and massCount 2000 give a window from 300 to
                        // 1300.
                        rawFileLayer = new RawLayerMs1TimsWindowSummedFrames(runLayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount); 
                    }

                    break;
                case VisibleData.mslow:
                    // Unlike ms, the mslow and msms cases always use the rounded IMS bounds, with
                    // no check for negative values.
                    rawFileLayer = new RawLayerMs1Im(runLayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount); 
                    break;
                case VisibleData.msms:
                    rawFileLayer = new RawLayerMs2Im(runLayer.RawFileLayer, (int)Math.Round(imsIndMin), (int)Math.Round(imsIndMax), resolution, minMass, minMass + massStep * massCount);
                    break;                
                case VisibleData.mshigh:
                    // mshigh passes imsIndMin unrounded as a double and does not use imsIndMax.
                    rawFileLayer = new RawLayerRtIm(runLayer.RawFileLayer, resolution, minMass, minMass + massStep * massCount, imsIndMin); 
                    break;
                case VisibleData.msmsdia:
                    // diaIndex selects one row of the DIA MS2 index table and must lie within that
                    // array, or the indexing throws.
                    int[][] indices = runLayer.RawFileLayer.GetDiaMs2Indices();
                    rawFileLayer = new RawLayerMs2(runLayer.RawFileLayer, indices[diaIndex]);
                    break;

                default:
                    // Any VisibleData value without a case above ends up here and throws.
                    throw new Exception("Never get here.");
            }
            // The grid has one dimension set by rtCount and one by massCount; MsUtil returns the
            // matrix that WriteMatrix then stores.
            double[,] values = MsUtil.GetValuesOnGrid(rawFileLayer, runLayer.PeakListLayer, minRt, rtStep, rtCount, minMass, massStep,
                massCount, blur, recalMasses, recalTimes, readCentroids);
            WriteMatrix(tmpFileName, values);
            runLayer.Dispose();
        }

        /// <summary>
        /// Writes two Int32 dimensions followed by every double, row by row. GetValues depends on
        /// this exact layout.
        /// </summary>
        private static void WriteMatrix(string tmpFileName, double[,] x)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFileName);
            writer.Write(x.GetLength(0));
            writer.Write(x.GetLength(1));
            for (int i = 0; i < x.GetLength(0); i++)
            {
                for (int j = 0; j < x.GetLength(1); j++)
                {
                    writer.Write(x[i, j]);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Picks an MS1 view. Boxcar comes first, then plain MS1 when nresolution is at most 1,
        /// then a choice by iresolution and by whether the file has more than one MS1 resolution
        /// value. Example: with nresolution 2, iresolution 0, two resolution values and
        /// neucodeInSilicoLowRes false, it returns the buffered scans for resolution index 0.
        /// </summary>
        public static IRawLayer GetRawFileLayer(RawFileLayer layer, int iresolution, int nresolution, bool isBoxCar, 
            bool neucodeInSilicoLowRes, double neucodeResolution, bool neucodeResolutionInMda)
        {
            if (isBoxCar)
            {
                return new RawLayerMs1SummedScans(layer, layer.GetConsecutiveSimScans()){Buffered = true};
            }
            if (nresolution <= 1)
            {
                return new RawLayerMs1(layer);
            }
            // More than one entry in Ms1ResolutionValues marks the multi-resolution case.
            bool multiResolution = layer.Ms1ResolutionValues.Length > 1;
            if (iresolution == 0)
            {
                if (multiResolution)
                { 
                    if (neucodeInSilicoLowRes)
                    {
                        // In-silico low resolution takes the scans for resolution index 1 and
                        // applies neucodeResolution to them.
                        return new RawLayerMs1(layer, layer.GetMs1IndsForResolution(1), neucodeResolution, neucodeResolutionInMda){Buffered = true};
                    }
                    return new RawLayerMs1(layer, layer.GetMs1IndsForResolution(0)){Buffered = true};
                }
                // A single-resolution file with iresolution 0 still gets the neucodeResolution
                // settings applied.
                return new RawLayerMs1(layer, neucodeResolution, neucodeResolutionInMda){Buffered = true};
            }
            // Any nonzero iresolution picks resolution index 1 when it exists. Neither result on
            // this line is marked Buffered.
            return multiResolution ? new RawLayerMs1(layer, layer.GetMs1IndsForResolution(1)) : new RawLayerMs1(layer);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match both the indices Calculation parses and the parameter list of
            // GetValuesOnGrid.
            return new object[] { rawFilePath, minRt, rtStep, rtCount, minMass, massStep, massCount, blur, visibleData, positiveMode,
                iresolution, nresolution, tmpFileName, recalMasses, recalTimes, readCentroids, imsIndMin, imsIndMax, resolution, neucodeInSilicoLowRes,
                neucodeResolution, neucodeResolutionInMda, diaIndex};
        }

        protected override int Id
        {
            get { return 75; }
        }

        protected override string MessagePrefix
        {
            get { return "Calculate grid values"; }
        }
    }
}
