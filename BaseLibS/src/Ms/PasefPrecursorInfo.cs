namespace BaseLibS.Ms {
    // One precursor selected by a TIMS-PASEF acquisition. ScanNumber is the ion mobility scan
    // position (fractional); Parent is the MS1 frame it was detected in, -1 if unknown.
    public class PasefPrecursorInfo {
        public int Id { get; set; }
        public double LargestPeakMz { get; set; }
        public double AverageMz { get; set; }
        public double MonoisotopicMz { get; set; }
        public int Charge { get; set; }
        public double ScanNumber { get; set; }
        public double Intensity { get; set; }
        public int Parent { get; set; }
    }
}
