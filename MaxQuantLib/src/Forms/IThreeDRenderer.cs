namespace MaxQuantLib.Forms {
    /// <summary>
    /// The view of the 3D tab: draws the intensities of the MapModel's window as a surface.
    /// </summary>
    public interface IThreeDRenderer {
        MapModel MapModel { get; set; }
        void RefreshMe();
        void SaveImage();
    }
}
