/*
 * Turns the fields or properties named by InputParameter objects into XML-style text lines and
 * picks the layout from the value's runtime type. Write(TextWriter, ...) reads each value by
 * reflection, then tests for null, FastaFileInfo arrays, jagged string arrays, other arrays and
 * finally plain values, in that order; the first case that applies writes its lines and returns.
 * Verbose FastaFileInfo blocks recurse into Write with two extra indent steps. All text is escaped
 * with SecurityElement.Escape, and numbers are formatted with the invariant culture. Subclasses
 * supply the file-level Write(string) and may set indent or verboseFasta first.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// Writes parameter files in the element layout the MaxQuantParamsReader subclasses read:
    /// one element per parameter named after InputParameter.Name, array entries as child
    /// elements, fasta files either as plain paths or (verboseFasta) as FastaFileInfo blocks.
    /// </summary>
    public abstract class MaxQuantParamsWriter {
        /// <summary>
        /// Added once per nesting level; the default is three spaces.
        /// </summary>
        protected string indent = "   ";
        /// <summary>
        /// False writes only each fasta path; true writes every parameter of each FastaFileInfo.
        /// </summary>
        protected bool verboseFasta;

        public abstract void Write(string filePath);

        protected void Write(TextWriter writer, InputParameter param, object o, string baseIndent) {
            object value = GetValue(param, o);
            string name = param.Name;
            // A null value becomes a self-closing element such as <name />, as do the empty
            // collections below.
            if (value == null) {
                writer.WriteLine(baseIndent + "<" + name + " />");
                return;
            }
            // This test must come before the general Array case, because a FastaFileInfo[] is also
            // an Array.
            if (value is FastaFileInfo[] fastaFiles) {
                if (fastaFiles.Length == 0) {
                    writer.WriteLine(baseIndent + "<" + name + " />");
                    return;
                }
                writer.WriteLine(baseIndent + "<" + name + ">");
                foreach (FastaFileInfo ffi in fastaFiles) {
                    if (verboseFasta) {
                        writer.WriteLine(baseIndent + indent + "<FastaFileInfo>");
                        foreach (InputParameter p in ffi.vals) {
                            Write(writer, p, ffi, baseIndent + indent + indent);
                        }
                        writer.WriteLine(baseIndent + indent + "</FastaFileInfo>");
                    } else {
                        writer.WriteLine(baseIndent + indent + "<string>" + Escape(ffi.fastaFilePath) + "</string>");
                    }
                }
                writer.WriteLine(baseIndent + "</" + name + ">");
                return;
            }
            // Each row becomes an ArrayOfString child; a string[][] is also an Array, so this case
            // must come before that one as well.
            if (value is string[][] jagged) {
                if (jagged.Length == 0) {
                    writer.WriteLine(baseIndent + "<" + name + " />");
                    return;
                }
                writer.WriteLine(baseIndent + "<" + name + ">");
                foreach (string[] row in jagged) {
                    WriteArray(writer, "ArrayOfString", row, baseIndent + indent);
                }
                writer.WriteLine(baseIndent + "</" + name + ">");
                return;
            }
            if (value is Array array && !(value is string)) {
                WriteArray(writer, name, array, baseIndent);
                return;
            }
            writer.WriteLine(baseIndent + "<" + name + ">" + Escape(ToText(value)) + "</" + name + ">");
        }

        private void WriteArray(TextWriter writer, string name, IEnumerable values, string baseIndent) {
            if (values == null) {
                writer.WriteLine(baseIndent + "<" + name + " />");
                return;
            }
            // The opening tag is written on the first item only, so an empty sequence gives a
            // self-closing element; int[] {1, 2} named X gives <X>, <int>1</int>, <int>2</int>,
            // </X>.
            bool any = false;
            foreach (object v in values) {
                if (!any) {
                    writer.WriteLine(baseIndent + "<" + name + ">");
                    any = true;
                }
                // The element name comes from each item's own type; strings, enums and any other
                // type are written as "string".
                string elementName = ElementName(v);
                writer.WriteLine(baseIndent + indent + "<" + elementName + ">" + Escape(ToText(v)) + "</" + elementName + ">");
            }
            writer.WriteLine(any ? baseIndent + "</" + name + ">" : baseIndent + "<" + name + " />");
        }

        private static string ElementName(object v) {
            switch (v) {
                case short _: return "short";
                case int _: return "int";
                case bool _: return "boolean";
                case double _: return "double";
                default: return "string";
            }
        }

        private static object GetValue(InputParameter param, object o) {
            // A public field of that name is looked up first, then a property, both on the runtime
            // type of o.
            System.Reflection.FieldInfo f = o.GetType().GetField(param.VariableName);
            if (f != null) {
                return f.GetValue(o);
            }
            return o.GetType().GetProperty(param.VariableName).GetValue(o);
        }

        /// <summary>
        /// Culture-invariant text that the readers' Parse calls accept again; doubles round-trip.
        /// </summary>
        private static string ToText(object v) {
            switch (v) {
                case null: return "";
                // Booleans are written in lower case, since bool.ToString gives "True" and
                // "False".
                case bool b: return b ? "true" : "false";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                // Integers and enums (as names) are formatted with the invariant culture as well.
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        private static string Escape(string s) {
            // A null string is written as empty text; the characters <, >, &, " and ' become
            // entities.
            return SecurityElement.Escape(s ?? "");
        }
    }
}
