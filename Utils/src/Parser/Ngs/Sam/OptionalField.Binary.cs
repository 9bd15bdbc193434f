/*
 * Appends one SAM optional field to a growing BAM record buffer: the tag letters and type letter
 * go in as single bytes, then WriteValue picks the value's binary form from the type letter. A B
 * array recurses into WriteValue once per element, passing its subtype letter as the type, so
 * array elements take the same scalar encodings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Utils.Parser.Ngs.Sam
{
    public partial class OptionalField
    {
        /// <summary>
        /// Appends the BAM encoding of this field: the two tag characters, the type character and
        /// the little-endian value (Z strings NUL-terminated, B arrays as subtype, count, values),
        /// the layout that OptionalField(ref byte[], ref int) reads.
        /// </summary>
        public void Write(ref List<byte> bytes)
        {
            bytes.Add((byte)Tag.Tag1);
            bytes.Add((byte)Tag.Tag2);
            bytes.Add((byte)Type);
            WriteValue(bytes, Type, Value);
        }

        private static void WriteValue(List<byte> bytes, char type, object value)
        {
            switch (type)
            {
                case 'A':
                    bytes.Add((byte)Convert.ToChar(value));
                    break;
                case 'c':
                    // Converting to sbyte first and then casting keeps the two's-complement bit
                    // pattern, so -1 is stored as 0xFF.
                    bytes.Add((byte)Convert.ToSByte(value));
                    break;
                case 'C':
                    bytes.Add(Convert.ToByte(value));
                    break;
                case 's':
                    // BitConverter uses the host's byte order, which matches BAM's little-endian
                    // layout on little-endian machines.
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToInt16(value)));
                    break;
                case 'S':
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt16(value)));
                    break;
                case 'i':
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToInt32(value)));
                    break;
                case 'I':
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(value)));
                    break;
                case 'f':
                    bytes.AddRange(BitConverter.GetBytes(Convert.ToSingle(value, CultureInfo.InvariantCulture)));
                    break;
                case 'Z':
                    bytes.AddRange(Encoding.UTF8.GetBytes((string)value));
                    bytes.Add(0);
                    break;
                // For "i,5,70000" the parts are "i", "5" and "70000": the byte 'i' is written,
                // then the count 2 as a 4-byte int, then each element as an int32. Integer
                // elements are parsed as long so each subtype's Convert call range-checks them;
                // 300 under subtype 'C' throws OverflowException.
                case 'B':
                    // Held as text: the subtype followed by ",value" per element.
                    var parts = ((string)value).Split(',');
                    // An empty string makes parts[0] empty, and indexing it throws
                    // IndexOutOfRangeException.
                    var sub = parts[0][0];
                    bytes.Add((byte)sub);
                    bytes.AddRange(BitConverter.GetBytes(parts.Length - 1));
                    for (var i = 1; i < parts.Length; i++)
                        WriteValue(bytes, sub, sub == 'f'
                            ? (object)float.Parse(parts[i], CultureInfo.InvariantCulture)
                            : long.Parse(parts[i], CultureInfo.InvariantCulture));
                    break;
                default:
                    // Any type letter not handled above lands here, including a B array subtype,
                    // since elements come back through this switch.
                    throw new Exception("SAM: Invalid OptValType");
            }
        }
    }
}
