namespace BaseLibS.Ms {
    // One row of a TIMS-PASEF acquisition's frame MS/MS table: the ion mobility scan range of a
    // frame in which one precursor was isolated. ScanNumEnd is exclusive.
    public class PasefFrameMsMsInfo {
        public int Frame { get; set; }
        public int ScanNumBegin { get; set; }
        public int ScanNumEnd { get; set; }
        public double TriggerMass { get; set; }
        public double IsolationWidth { get; set; }
        public double CollisionEnergy { get; set; }
        // Id of the precursor (see PasefPrecursorInfo), -1 if none.
        public int Precursor { get; set; }
    }
}
