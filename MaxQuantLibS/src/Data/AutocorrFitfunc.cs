using System.IO;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Turns the bootstrap standard error of a feature's mass into a realistic mass error. The
    /// bootstrap treats the centroids of consecutive scans as independent although they are
    /// autocorrelated, so it underestimates the error; the factor that corrects this is a linear
    /// function of the mass, a + b * mass (b = 0 for a constant factor).
    /// </summary>
    public class AutocorrFitfunc {
        public double A { get; }
        public double B { get; }

        public AutocorrFitfunc(double factor) : this(factor, 0) {
        }

        public AutocorrFitfunc(double a, double b) {
            A = a;
            B = b;
        }

        public AutocorrFitfunc(BinaryReader reader) {
            A = reader.ReadDouble();
            B = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(A);
            writer.Write(B);
        }

        public double GetFactor(double mass) => A + B * mass;

        /// <summary>The mass error for a bootstrap standard error at the given mass.</summary>
        public double GetMassError(double bootstrapError, double mass) => bootstrapError * GetFactor(mass);
    }
}
