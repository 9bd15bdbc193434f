namespace BaseLibS.Graph {
    /// <summary>
    /// Each access returns a new brush, so callers may change it without affecting others.
    /// </summary>
    public static class Brushes2 {
        public static Brush2 Black => new Brush2(Color2.Black);
        public static Brush2 White => new Brush2(Color2.White);
        public static Brush2 WhiteSmoke => new Brush2(Color2.WhiteSmoke);
        public static Brush2 LightCyan => new Brush2(Color2.LightCyan);
    }
}
