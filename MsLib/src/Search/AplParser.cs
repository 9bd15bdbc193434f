/*
 * Reads APL peak-list text into AplEntry objects and writes peak lists back in the same block
 * format. Next reads lines until one "peaklist start"/"peaklist end" block is complete. HasNext
 * calls Next ahead of time and parks the result in next, so the two share a one-entry lookahead
 * and are used as HasNext, then Next. Parse drives this loop and hands each entry to the
 * handleEntry callback, which must first be set through the constructor or HandleEntry. The static
 * WriteBlock overloads write the two-column block format either to a TextWriter or into an
 * AplBuffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;
using BaseLibS.Num;

namespace MsLib.Search; 

public partial class AplParser {
    public AplParser() { }

    public AplParser(Action<AplEntry> handleEntry) {
        this.handleEntry = handleEntry;
    }

    private Action<AplEntry> handleEntry;

    private AplEntry next;
    private int count;
    private string filename;
    private StreamReader reader;
    private bool pleaseStop;

    /// <summary>
    /// Rewinds or opens the file and passes each entry to the callback. It closes the reader when
    /// the input ends or when the callback has set PleaseStop.
    /// </summary>
    public void Parse(string fname)
    {
        Reset(fname);
        while(HasNext()) {
            handleEntry(Next());
            if (pleaseStop)
                break;
        }
        Close();
    }

    /// <summary>
    /// Reads from a reader the caller supplies. It does not reset the line counter or close the
    /// reader, so the caller keeps ownership of it.
    /// </summary>
    public void Parse(StreamReader reader1)
    {
        this.reader = reader1;
        while (HasNext()) {
            handleEntry(Next());
            if (pleaseStop)
                break;
        }
    }

    /// <summary>
    /// Checked after each handler call, so setting it inside the callback stops parsing once the
    /// current entry has been handled.
    /// </summary>
    public bool PleaseStop {
        set { this.pleaseStop = value; }
    }

    public Action<AplEntry> HandleEntry {
        set { this.handleEntry = value; }
    }

    public static void WriteBlock(AplBuffer writer, double mz, Fragment.FragmentationTypeEnum fragmentation, int ch, string title, double[] masses,
                                  float[] intensities) {
        // A negative charge means unknown, so the same peaks are written twice: once as charge 2
        // and once as charge 3.
        if (ch < 0) {
            WriteBlock(writer, mz, fragmentation, 2, title, masses, intensities);
            WriteBlock(writer, mz, fragmentation, 3, title, masses, intensities);
            return;
        }
        var frag = Fragment.FragmentationType.FromEnum(fragmentation);

        writer.AppendLine("peaklist start");
        writer.AppendLine("mz=" + mz);
        writer.AppendLine("fragmentation=" + frag.Name.ToUpper());
        // The charge is written without a trailing "+", and Next accepts that form too.
        writer.AppendLine("charge=" + ch);
        writer.AppendLine("header=" + title);

        for(int ii=0; ii<masses.Length; ii++) {
            writer.AppendLine(NumUtils.RoundSignificantDigits(masses[ii], 8)+"\t"+intensities[ii]);
        }

        writer.AppendLine("peaklist end");
        writer.AppendLine("");
    }

    public static void WriteBlock(TextWriter writer, double mz, Fragment.FragmentationTypeEnum fragmentation, int ch, string title, double[] masses, float[] intensities)
    {
        if (ch < 0) {
            WriteBlock(writer, mz, fragmentation, 2, title, masses, intensities);
            WriteBlock(writer, mz, fragmentation, 3, title, masses, intensities);
            return;
        }
        var frag = Fragment.FragmentationType.FromEnum(fragmentation);

        writer.WriteLine("peaklist start");
        writer.WriteLine("mz=" + mz);
        writer.WriteLine("fragmentation=" + frag.Name.ToUpper());
        writer.WriteLine("charge=" + ch);
        writer.WriteLine("header=" + title);

        for (int ii = 0; ii < masses.Length; ii++) {
            writer.WriteLine(NumUtils.RoundSignificantDigits(masses[ii], 8) + "\t" + intensities[ii]);
        }

        writer.WriteLine("peaklist end");
        writer.WriteLine();
    }

    public static void WriteBlock(TextWriter writer, AplEntry entry) {
        // Fragmentation must hold a FragmentationTypeEnum member name. Only the mass and intensity
        // columns are written, so the entry's weights, silInds, correlation and aacounts are
        // dropped.
        WriteBlock(writer, entry.Mz, (Fragment.FragmentationTypeEnum)Enum.Parse(typeof(Fragment.FragmentationTypeEnum), entry.Fragmentation), entry.PrecursorCharge, 
                   entry.Title, entry.Masses, entry.Intensities);
    }

    public void Reset(string fname)
    {
        count = 0;
        next = null;
        filename = fname;
        // A reader left from earlier parsing is reused by seeking back to the start instead of
        // reopening fname.
        if (reader == null)
            reader = FileUtils.GetReader(fname);
        else
            reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
    }

    public void Close()
    {
        if(reader!=null) {
            reader.Close();
            reader = null;
        }
    }

    public AplEntry Next() {
        // Returns the entry that HasNext already read, if there is one, before reading any further
        // lines.
        if (next != null) {
            var tmp = next;
            next = null;
            return tmp;
        }

        string line;
        // started only guards against an end marker with no start. Keys and peaks seen before
        // "peaklist start" still go into the entry.
        bool started = false;
        var entry = new AplEntry();
        while ((line = reader.ReadLine()) != null) {
            count++;
            line = line.Trim();
            if (line.Length == 0)
                continue;

            if(line.StartsWith("peaklist start")) {
                started = true;
                continue;
            }
            // Keys are matched by prefix, and the value is everything after the first '='.
            if (line.StartsWith("mz")) {
                entry.Mz = double.Parse(line.Substring(line.IndexOf('=') + 1));
                continue;
            }
            if (line.StartsWith("fragmentation")) {
                entry.Fragmentation = line.Substring(line.IndexOf('=') + 1);
                continue;
            }
            if (line.StartsWith("charge")) {
                var tmp = line.Substring(line.IndexOf('=') + 1);
                // For example, "2+" gives 2, "3-" gives -3, and "2+ and 3+" fails to parse and
                // gives 0.
                if (tmp.EndsWith("+"))
                    tmp = tmp.Substring(0, tmp.Length - 1);
                if (tmp.EndsWith("-"))
                    tmp = "-" + tmp.Substring(0, tmp.Length - 1);
                var success = int.TryParse(tmp, out var ch);
                if(!success)
                    ch = 0;
                entry.PrecursorCharge = ch;
                continue;
            }
            if(line.StartsWith("header")) {
                entry.Title = line.Substring(line.IndexOf('=') + 1);
                continue;
            }
            if(line.StartsWith("aacounts")) {
                entry.Aacount = line.Substring(line.IndexOf('=') + 1);
                continue;
            }
            if(line.StartsWith("peaklist end")) {
                if (!started)
                    throw new IOException("Found the closing 'peaklist end' without the opening 'peaklist start'");
                return entry;
            }
            var cols = line.Split('\t');
            if(cols.Length<2)
                throw new Exception("Error parsing line " + count + " of apl file '" + filename + "': "+line);

            // A mass or intensity that cannot be parsed becomes 0 rather than raising an error.
            double.TryParse(cols[0], out var mz);
            double.TryParse(cols[1], out var intens);
            if(cols.Length==2) {
                entry.Add(mz, intens);
            }
            else {
                int.TryParse(cols[2], out var weight);
                int.TryParse(cols[3], out var sil);
                float.TryParse(cols[4], out var corr);
                string aacount = null;
                if (cols.Length > 5)
                    aacount = cols[5];
                entry.Add(mz, intens, weight, sil, aacount, corr);
            }
        }

        // At the end of input, an entry that never reached "peaklist end" is discarded.
        return null;
    }

    public bool HasNext()
    {
        // Reads ahead only when nothing is buffered, so repeated HasNext calls do not skip
        // entries.
        if(next == null)
            next = Next();
        return next!=null;
    }

    public static void SortByMass(string inFile, string outFile)
    {
        var entries = new List<AplEntry>();
        // All entries are collected in memory, in file order, before sorting.
        var parser = new AplParser(entries.Add);
        parser.Parse(inFile);
        var ms = ArrayUtils.FillArray(ii => entries[ii].PrecursorMass, entries.Count);
        // ii2 holds entry indices in the order ArrayUtils.Order gives for the precursor masses.
        // WriteBlockAif keeps the extra peak columns, unlike WriteBlock.
        var ii2 = ArrayUtils.Order(ms);
        var wr = new StreamWriter(outFile);
        foreach (var aplEntry in ii2.Select(oo => entries[oo]))
            aplEntry.WriteBlockAif(wr);
        wr.Close();
    }
}
