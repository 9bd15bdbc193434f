/*
 * Chooses how TreeCluster scores a merged cluster: size-weighted mean, minimum or maximum.
 */
namespace BaseLibS.Num.Cluster {
    public enum HierarchicalClusterLinkage {
        Average,
        Single,
        Maximum
    }
}
