/*
 * Holders that pair a value with one count or with an array of counts.
 */
namespace Utils.Parsing.Ngs.Positions {
    public class Element<T> {
        public T Value;
        public ushort Count;
    }

    public class MultiElement<T> {
        public T Value;
        public ushort[] Counts;
    }
}
