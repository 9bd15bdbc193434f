namespace BaseLibS.Ms {
    // How the intensity of a 3D peak is taken from its profile; the numbers are the positions of
    // the choices in the parameter list and are stored as such. maximum is the apex intensity.
    public enum IntensityDetermination {
        Automatic = 0,
        LowerBound = 1,
        UpperBound = 2,
        Apex = 3,
        maximum = Apex
    }
}
