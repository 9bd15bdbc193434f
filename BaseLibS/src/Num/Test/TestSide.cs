/*
 * Selects which tail SpecialFunctions.PValue turns a distribution value into.
 */
namespace BaseLibS.Num.Test {
    public enum TestSide {
        Both,
        Left,
        Right
    }
}
