namespace BaseLibS.Graph {
    /// <summary>
    /// Each access returns a new pen, so callers may change it without affecting others.
    /// </summary>
    public static class Pens2 {
        public static Pen2 Black => new Pen2(Color2.Black);
        public static Pen2 White => new Pen2(Color2.White);
        public static Pen2 Red => new Pen2(Color2.Red);
    }
}
