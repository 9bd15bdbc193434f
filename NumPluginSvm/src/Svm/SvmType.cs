/*
 * Lists the solver variants; EpsilonSVR is the only member and the default.
 */
namespace NumPluginSvm.Svm {
    public enum SvmType {
        EpsilonSVR
    }
}
