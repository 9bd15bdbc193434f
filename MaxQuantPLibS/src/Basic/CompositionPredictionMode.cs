/*
 * Three modes for composition prediction, with fixed values 0, 1 and 2.
 */
namespace MaxQuantPLibS.Basic {
    public enum CompositionPredictionMode {
        None = 0,
        Train = 1,
        Predict = 2
    }
}
