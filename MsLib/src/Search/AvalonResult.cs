/*
 * Holds one double per index, serialized through FileUtils and looked up by position.
 */
using System.IO;
using BaseLibS.Util;

namespace MsLib.Search
{
    public class AvalonResult
    {
        private readonly double[] intensities;

        public AvalonResult(double[] intensities)
        {
            this.intensities = intensities;
        }

        public AvalonResult(BinaryReader reader)
        {
            intensities = FileUtils.ReadDoubleArray(reader);
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(intensities, writer);
        }

        public double GetIntensity(int pgindex)
        {
            // An index outside the array throws IndexOutOfRangeException, since no bounds check is
            // made here.
            return intensities[pgindex];
        }
    }
}
