namespace MaxQuantLibS.Masses {
    /// <summary>
    /// Candidate compositions sharing one nominal mass: the first is the plain formula, the others
    /// its labelled variants. Charges lists the charge states (sign gives the polarity) in which
    /// the compositions are observed.
    /// </summary>
    public class SmallMoleculeCluster {
        public readonly string[] compositions;
        public readonly int[] charges;

        public SmallMoleculeCluster(string composition, params int[] charges) : this(new[] { composition }, charges) {
        }

        public SmallMoleculeCluster(string[] compositions, params int[] charges) {
            this.compositions = compositions;
            this.charges = charges;
        }

        public string MainComposition => compositions[0];

        public bool HasPolarity(bool positive) {
            foreach (int charge in charges) {
                if (positive ? charge > 0 : charge < 0) {
                    return true;
                }
            }
            return false;
        }
    }
}
