namespace BaseLibS.Num.Cluster {
    /// <summary>One merge of a hierarchical clustering. A non-negative child is an original item; a negative
    /// child -k-1 is the cluster made by merge k.</summary>
    public class HierarchicalClusterNode {
        public int left;
        public int right;
        public double distance;
    }
}
