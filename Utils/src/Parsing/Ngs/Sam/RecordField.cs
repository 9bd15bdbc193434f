/*
 * Holds one parsed SAM header line: its type code, such as "SQ", and its ordered list of tags,
 * each a two-character tag with its text value.
 */
using System;
using System.Collections.Generic;

namespace Utils.Parsing.Ngs.Sam
{
    public class RecordField
    {
        public string Typecode { get; private set; }
        public IList<RecordFieldTag> Tags { get; set; }

        public RecordField(string tag)
        {
            Typecode = tag;
            Tags = new List<RecordFieldTag>();
        }
    }

    public class RecordFieldTag
    {
        public RecordFieldTag(String tag, string value)
        {
            Tag = tag;
            Value = value;
        }

        public string Tag { get; private set; }
        public string Value { get; private set; }
    }
}
