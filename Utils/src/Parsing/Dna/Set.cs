/*
 * Named alphabets are built once, when the class loads, each with its own id.
 */
namespace Utils.Parsing.Dna {
    public static class Set {
        public static readonly Parameters Dna = new Parameters("ACGT".ToCharArray());
        public static readonly Parameters DnaSam = new Parameters("=ACMGRSVTWYHKDBN".ToCharArray(), 1);
        public static readonly Parameters DnaU = new Parameters("ACGTU".ToCharArray(), new byte[] { 0, 1, 2, 3, 3 }, 2);
        public static readonly Parameters DnaN = new Parameters("NACGT".ToCharArray(), 3);
        public static readonly Parameters DnaNa = new Parameters("NACGT".ToCharArray(), new byte[] { 0, 0, 2, 3, 4 }, 4);
        public static readonly Parameters DnaNu = new Parameters("NACGTU".ToCharArray(), new byte[] { 0, 0, 1, 2, 3, 3 }, 5);
        public static readonly Parameters N = new Parameters("AN".ToCharArray(), 6);

        /// <summary>
        /// Each entry's position must equal its Id, because BitArrayUtils.Read picks the alphabet
        /// by the id stored in the stream.
        /// </summary>
        public static Parameters[] ParametersArray = { Dna, DnaSam, DnaU, DnaN, DnaNa, DnaNu, N };
    }
}
