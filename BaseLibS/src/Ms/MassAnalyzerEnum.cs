namespace BaseLibS.Ms {
    // The analyzer that recorded a spectrum. The values equal those of the raw-file readers'
    // analyzer enumeration, so a cast converts between the two; the other spellings are
    // aliases used by different parts of the program.
    public enum MassAnalyzerEnum {
        unknown = 0,
        ftms = 1,
        itms = 2,
        tof = 3,
        sector = 4,
        sq = 5,
        qq = 6,
        astral = 7,
        Unknown = unknown,
        Ftms = ftms,
        Itms = itms,
        Tof = tof,
        TOF = tof
    }
}
