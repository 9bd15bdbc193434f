/*
 * Holds seven settable threshold values, one per category named by its properties, with no logic
 * of its own.
 */
namespace MaxQuantPLibS.Search {
    public class PepThresholdsCross {

        public double ValueSingle { get; set; }
        public double ValueMonolink { get; set; }
        public double ValueLooplink { get; set; }
        public double ValueMonoAndLooplink { get; set; }
        public double ValueInterProteinCrosslink { get; set; }
        public double ValueIntraProteinCrosslink { get; set; }
        public double ValueProteinCrosslink { get; set; }

    }
}
