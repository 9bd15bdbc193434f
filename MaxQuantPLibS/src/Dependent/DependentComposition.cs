/*
 * Describes a dependent modification as a name, a composition that is added, a composition that is
 * removed and a type, and works out its net monoisotopic mass once in the constructor.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MaxQuantPLibS.Dependent {
  public class DependentComposition {

    public string Name { get; private set; }
    public double Mass { get; }
    public double WindowMin { get; set; }
    public double WindowMax { get; set; }

    public DepModType Type { get; private set; }

    public Molecule PlusComposition { get; private set; }
    public Molecule MinusComposition { get; private set; }

    public DependentComposition(string name, Molecule plusComposition, Molecule minusComposition, DepModType type) {
      // NaN marks the window as unset until the public setters fill it.
      WindowMin = double.NaN;
      WindowMax = double.NaN;
      Name = name;
      PlusComposition = plusComposition;
      MinusComposition = minusComposition;
      Type = type;
      // Net mass is the plus mass minus the minus mass, and a null side counts as zero; for
      // example, plus 18.0 with minus null gives 18.0.
      Mass = 0;
      if (plusComposition != null) Mass += plusComposition.MonoIsotopicMass;
      if (minusComposition != null) Mass -= minusComposition.MonoIsotopicMass;
    }
  }
}
