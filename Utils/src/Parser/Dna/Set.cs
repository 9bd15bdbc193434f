/*
 * Fixed alphabets for the packed sequences; each Id equals its position in ParametersArray, which
 * BitArrayUtils.Read uses to restore the set from a stored Id.
 */
namespace Utils.Parser.Dna
{
    public static class Set
    {
        public static readonly Parameters Dna = new Parameters("ACGT".ToCharArray(), 0);
        public static readonly Parameters DnaSam = new Parameters("=ACMGRSVTWYHKDBN".ToCharArray(), 1);
        public static readonly Parameters DnaU = new Parameters("ACGTU".ToCharArray(), new byte[] { 0, 1, 2, 3, 3 }, 2);
        public static readonly Parameters DnaN = new Parameters("NACGT".ToCharArray(), 3);
        /// <summary>
        /// N and A share code 0, which decodes as A.
        /// </summary>
        public static readonly Parameters DnaNa = new Parameters("NACGT".ToCharArray(), new byte[] { 0, 0, 2, 3, 4 }, 4);
        public static readonly Parameters DnaNu = new Parameters("NACGTU".ToCharArray(), new byte[] { 0, 0, 1, 2, 3, 3 }, 5);
        public static readonly Parameters N = new Parameters("AN".ToCharArray(), 6);

        public static Parameters[] ParametersArray = { Dna, DnaSam, DnaU, DnaN, DnaNa, DnaNu, N };
    }
}
