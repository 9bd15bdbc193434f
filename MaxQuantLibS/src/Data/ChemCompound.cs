namespace MaxQuantLibS.Data {
    /// <summary>A named compound with its CAS registry number and its empirical formula.</summary>
    public class ChemCompound {
        public readonly string cas;
        public readonly string name;
        public readonly string formula;

        public ChemCompound(string cas, string name, string formula) {
            this.cas = cas;
            this.name = name;
            this.formula = formula;
        }
    }
}
