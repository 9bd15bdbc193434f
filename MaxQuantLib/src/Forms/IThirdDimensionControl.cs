/*
 * Declares a delegate for 2D zoom changes, given as index ranges on two axes, an interface for a
 * control with a movable min/max range and z-index bounds, and enums for navigator, mode button
 * and mouse mode states.
 */
namespace MaxQuantLib.Forms{
  public delegate void ViewZoom2DChangeHandler(int imin, int imax, int jmin, int jmax, bool relativeToVisibleAxis);

  public interface IThirdDimensionControl {
    void MoveLeft();
    void MoveRight();
    double MinVal { get; set; }
    double MaxVal { get; set; }
    double ZIndMin { get; }
    double ZIndMax { get; }
    void SetMinMax();
  }

  public enum NavigatorState {Invisible, Minimized, Maximized} 

  public enum ModeButtonState {
    Neutral, HighlightZoom, HighlightMove, HighlightSelect, HighlightDefine, PressZoom, PressMove, PressSelect, PressDefine
  }

  public enum ZoomablePlaneMouseMode { Zoom, Move, Select, DefineWindow }

}
