/*
 * Parameterless callback raised when a colour scale's gradient is replaced.
 */
namespace BaseLibS.Graph {
    public delegate void ColorChangeHandler();
}
