/*
 * Holds reference and alternative counts per sample as two parallel arrays. Both Data and Write()
 * render them as tab-separated REF:ALT pairs, and Write(BinaryWriter) stores them in binary.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.Ngs.Positions.VCF
{
    public class GenotypeInfo : IGenotypeInfo
    {
        public string Type => "REF:ALT";
        public string Data => string.Join("\t", Reference.Select((t, i) => $"{t}:{Alternative[i]}").ToList());

        public ushort[] Reference { get; }
        public ushort[] Alternative { get; }
        public GenotypeInfo(ushort[] reference, ushort[] alternative)
        {
            // The arrays must have equal length because every output pairs them by index;
            // otherwise a bare Exception is thrown.
            if (!(reference.Length == alternative.Length))
                throw new System.Exception();
            Reference = reference;
            Alternative = alternative;
        }

        public void Write(BinaryWriter bw)
        {
            // The binary form is an int32 sample count, then all reference counts, then all
            // alternative counts, two bytes each.
            bw.Write(Reference.Length);
            foreach (var refer in Reference)
            {
                bw.Write(refer);
            }
            foreach (var alt in Alternative)
            {
                bw.Write(alt);
            }
        }

        public string Write()
        {
            var result = new List<string>();
            for (var i = 0; i < Reference.Length; i++)
            {
                result.Add($"{Reference[i]}:{Alternative[i]}");
            }
            return string.Join("\t", result);
        }
    }
}
