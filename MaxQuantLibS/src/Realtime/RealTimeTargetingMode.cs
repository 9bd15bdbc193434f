/*
 * Two targeting modes for real-time acquisition: None and Sequenced.
 */
namespace MaxQuantLibS.Realtime {
    public enum RealTimeTargetingMode {
        None,
        Sequenced
    }
}
