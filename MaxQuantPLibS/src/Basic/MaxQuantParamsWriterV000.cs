/*
 * Writes the settings back as an mqpar.xml file in the element layout the readers expect. It
 * writes each top-level value through the inherited Write, then a parameterGroups section with one
 * parameterGroup per entry of mqpar.groups, then an msmsParamsArray section with one msmsParams
 * per stored MS/MS setting. Each nesting level adds one more copy of indent.
 */
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Fragment;

namespace MaxQuantPLibS.Basic{

    public class MaxQuantParamsWriterV000 : MaxQuantParamsWriter {

        private readonly MaxQuantParams mqpar;

        public MaxQuantParamsWriterV000(MaxQuantParams mqpar){
            this.mqpar = mqpar;
        }

        public override void Write(string filePath){
            // StreamWriter writes UTF-8 by default, matching the encoding named in the
            // declaration, and it replaces any existing file.
            using (StreamWriter writer = new StreamWriter(filePath)){
                writer.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                writer.WriteLine(@"<MaxQuantParams xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");

                foreach (InputParameter param in mqpar.vals){
                    Write(writer, param, mqpar, indent);
                }

                writer.WriteLine(indent + "<parameterGroups>");
                // Groups are written in array order, so reading the file back creates them at the
                // same indices.
                foreach (GroupParams gp in mqpar.groups){
                    WriteGroup(gp, writer, indent);
                }
                writer.WriteLine(indent + "</parameterGroups>");

                writer.WriteLine(indent + "<msmsParamsArray>");
                foreach (FragmentSpectrumSettings x in mqpar.msmsParams.Values){
                    WriteFss(x, writer, indent);
                }
                writer.WriteLine(indent + "</msmsParamsArray>");

                writer.WriteLine(@"</MaxQuantParams>");
                writer.Close();
            }
        }

        private void WriteGroup(GroupParams gp, TextWriter writer, string baseIndent){
            writer.WriteLine(baseIndent + indent + "<parameterGroup>");
            foreach (InputParameter param in gp.vals){
                Write(writer, param, gp, baseIndent + indent + indent);
            }
            writer.WriteLine(baseIndent + indent + "</parameterGroup>");
        }

        private void WriteFss(FragmentSpectrumSettings x, TextWriter writer, string baseIndent){
            writer.WriteLine(baseIndent + indent + "<msmsParams>");
            foreach (InputParameter param in x.vals){
                Write(writer, param, x, baseIndent + indent + indent);
            }
            writer.WriteLine(baseIndent + indent + "</msmsParams>");
        }
    }
}
