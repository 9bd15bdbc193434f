/*
 * Defines a record with a Chr name, unsigned Start and End, and binary, text and string-list
 * output forms.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.GenomeRange {
    public interface IGenomeRangeRecord {
        string Chr { get; set; }
        UInt32 Start { get; set; }
        UInt32 End { get; set; }
        void Write(BinaryWriter stream);
        void Write(StreamWriter stream);
        List<string> Write();
    }
}
