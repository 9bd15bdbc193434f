/*
 * Adds the attribute column to a feature record, where each key maps to a list of values, so a key
 * repeated in one line gathers all its values in order. The text constructor parses the ninth
 * column. The binary constructor reads the count-prefixed form that Write(BinaryWriter) produces
 * after the base fields. Write() appends each value in the form key "value".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class GtfRecord : FeatureFormat
    {
        public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>();

        public GtfRecord(BinaryReader br):base(br)
        {
            // After the base fields the layout is the attribute count, then for each key its name,
            // its value count and its values.
            var nAtt = br.ReadInt32();
            while (nAtt > 0)
            {
                string name = br.ReadString();
                Attributes.Add(name, new List<string>());
                int n = br.ReadInt32();
                while (n > 0)
                {
                    Attributes[name].Add(br.ReadString());
                    n--;
                }
                --nAtt;
            }
        }

        public GtfRecord(string[] lineArr) : base(lineArr)
        {
            foreach (var e in lineArr[8].Split(';'))
            {
                var x = e.Trim();
                var spaceIndex = x.IndexOf(' ');
                if (spaceIndex == -1) continue;                // it is empty row - there are no attributes
                var key = x.Substring(0, spaceIndex);
                if (!Attributes.ContainsKey(key))
                    Attributes.Add(key, new List<string>());
                // For 'gene_id "ABC"', spaceIndex is 7, and the quoted branch takes 13-3-7 = 3
                // characters from index 9, giving ABC without quotes; an unquoted 'level 2' keeps
                // "2" as is.
                Attributes[key].Add(x[spaceIndex + 1] == '"' ? x.Substring(spaceIndex + 2, x.Length - 3 - spaceIndex) : x.Substring(spaceIndex + 1));
            }
        }

        public void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(Attributes.Count);
            foreach (var p in Attributes)
            {
                writer.Write(p.Key);
                writer.Write(p.Value.Count);
                foreach(var e in p.Value)
                    writer.Write(e);
            }
        }

        public string[] Write()
        {
            var ret = base.Write();
            foreach (var pair in Attributes)
            {
                // Each value of a key becomes its own element and is always written in quotes,
                // such as gene_id "ABC".
                ret.AddRange(Attributes[pair.Key].Select(value => string.Format("{0} \"{1}\"", pair.Key, value)));
            }
            return ret.ToArray();
        }

        public void Write(StreamWriter stream) => stream.Write($"{string.Join("\t", this.Write())}\n");
    }
}
