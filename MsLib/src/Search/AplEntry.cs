/*
 * Represents one peak list with its precursor m/z, charge and title, and writes it as a Mascot MGF
 * block or as an APL block framed by "peaklist start" and "peaklist end". Each Add call appends to
 * parallel per-peak lists, so index i names the same peak in every list. The array properties
 * return copies of these lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Search; 

public class AplEntry {
    private readonly List<double> masses = new();
    private readonly List<float> intensities = new();
    private readonly List<int> weights = new();
    private readonly List<int> silInds = new();
    private readonly List<string> aacounts = new();
    private readonly List<float> correlation = new();

    public string Fragmentation { get; set; }
    public string Aacount { get; set; }

    public string Title { get; set; }
    public double Mz { get; set; }
    public int PrecursorCharge { get; set; }

    public AplEntry() { }

    /// <summary>
    /// Shares the other entry's peak lists rather than copying them, so later Add calls on either
    /// entry change both.
    /// </summary>
    public AplEntry(AplEntry other) {
        Mz = other.Mz;
        PrecursorCharge = other.PrecursorCharge;
        masses = other.masses;
        intensities = other.intensities;
        weights = other.weights;
        silInds = other.silInds;
        aacounts = other.aacounts;
        correlation = other.correlation;
        Title = other.Title;
        Fragmentation = other.Fragmentation;
    }

    /// <summary>
    /// Neutral mass from m/z and charge: Mz 500 with charge 2 gives 2 × (500 −
    /// Molecule.massProton), and a charge of 0 gives 0.
    /// </summary>
    public double PrecursorMass => (Mz - Molecule.massProton) * PrecursorCharge;

    public double[] Masses => masses.ToArray();

    public float[] Intensities => intensities.ToArray();

    public int[] Weights => weights.ToArray();

    public int[] SilInds => silInds.ToArray();

    public string[] Aacounts => aacounts.ToArray();

    public float[] Correlation => correlation.ToArray();

    public int Index {
        get {
            // The pattern needs a space on both sides of the number. A title like "scan Index: 42
            // rt" yields 42, but a title ending in "Index: 42" yields -1.
            Regex e = new(".* Index: ([0-9]+) .*");
            if(e.IsMatch(Title)) {
                return int.Parse(e.Match(Title).Groups[1].Value);
            }

            return -1;                
        }
    }

    /// <summary>
    /// Fills only mass and intensity; WriteBlockAif then writes two-column peak rows.
    /// </summary>
    public void Add(double mass, double intens) {
        masses.Add(mass);
        intensities.Add((float)intens);
    }
    public void Add(double mass, double intens, int w, int s, string aac, float corr) {
        masses.Add(mass);
        intensities.Add((float)intens);
        weights.Add(w);
        silInds.Add(s);
        aacounts.Add(aac);
        correlation.Add(corr);
    }

    public void WriteAsMascotMgf(StreamWriter writer) {
        writer.WriteLine("BEGIN IONS");
        writer.WriteLine("PEPMASS=" + Mz);
        // A charge of zero or below is written as the combined "2+ and 3+" charge line.
        if(PrecursorCharge <= 0) {
            writer.WriteLine("CHARGE=2+ and 3+");
        }
        else {
            writer.WriteLine("CHARGE=" + PrecursorCharge + "+");
        }
        writer.WriteLine("TITLE=" + Title);
        for (int ii = 0; ii < masses.Count; ++ii) {
            writer.WriteLine(NumUtils.RoundSignificantDigits(masses[ii], 8) + "\t" + intensities[ii]);
        }
        writer.WriteLine("END IONS");
        writer.WriteLine();
    }

    public void WriteBlockAif(TextWriter writer) {
        writer.WriteLine("peaklist start");
        writer.WriteLine("mz=" + Mz);
        if (!string.IsNullOrEmpty(Fragmentation)) {
            writer.WriteLine("fragmentation=" + Fragmentation);
        }
        writer.WriteLine("charge=" + PrecursorCharge + "+");
        writer.WriteLine("aacounts=" + Aacount);
        writer.WriteLine("header=" + Title);
        for (int ii = 0; ii < masses.Count; ++ii) {
            // The four extra columns (weight, silInd, correlation, aacount) appear only when
            // weights is non-empty. They assume every peak came from the six-argument Add. This
            // column order matches what AplParser.Next reads back.
            writer.WriteLine(NumUtils.RoundSignificantDigits(masses[ii], 8) + "\t" + intensities[ii] + (weights.Count == 0 ? "" : "\t" + weights[ii] + "\t" + silInds[ii] + "\t" + correlation[ii] + "\t" + aacounts[ii]));
        }
        writer.WriteLine("peaklist end");
        writer.WriteLine();
    }
}
