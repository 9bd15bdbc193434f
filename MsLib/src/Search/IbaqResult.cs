/*
 * Holds a global pair IbaqA and IbaqB plus an A,B pair per experiment key, in a binary layout that
 * the reading constructor and Write must keep in the same order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Search
{
    public class IbaqResult
    {
        private readonly Dictionary<string, double[]> abExp;

        public IbaqResult(BinaryReader reader)
        {
            // Layout: A, B, entry count, then for each entry its key string and its two doubles,
            // as Write emits them.
            IbaqA = reader.ReadDouble();
            IbaqB = reader.ReadDouble();
            var cnt = reader.ReadInt32();
            abExp = new Dictionary<string, double[]>();
            for (int i = 0; i < cnt; i++)
            {
                var exp = reader.ReadString();
                var a = reader.ReadDouble();
                var b = reader.ReadDouble();
                // A repeated key in the stream makes Add throw ArgumentException.
                abExp.Add(exp, new []{a,b});
            }
        }

        public IbaqResult(double a, double b, Dictionary<string, double[]> abExp)
        {
            this.abExp = abExp;
            IbaqA = a;
            IbaqB = b;
        }
        
        public void Write(BinaryWriter writer)
        {
            writer.Write(IbaqA);
            writer.Write(IbaqB);
            writer.Write(abExp.Count);
            var keys = abExp.Keys.ToArray();
            foreach (var key in keys)
            {
                writer.Write(key);
                var ab = abExp[key];
                // Only the first two elements of each array are stored, and an array shorter than
                // two throws.
                writer.Write(ab[0]);
                writer.Write(ab[1]);
            }
        }

        public double IbaqA { get;}

        public double IbaqB { get;}

        public double GetIbaqA(string exp)
        {
            // An unknown experiment key throws KeyNotFoundException.
            return abExp[exp][0];
        }

        public double GetIbaqB(string exp)
        {
            return abExp[exp][1];
        }
    }
}
