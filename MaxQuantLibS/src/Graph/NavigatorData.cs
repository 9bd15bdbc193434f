namespace MaxQuantLibS.Graph {
    /// <summary>
    /// State of a drag on the heat map's overview navigator: where the drag started and where the
    /// shown window was at that moment.
    /// </summary>
    public class NavigatorData {
        public int StartX { get; private set; }
        public int StartY { get; private set; }
        public int WindowX { get; private set; }
        public int WindowY { get; private set; }
        private bool moving;

        public void Start(int startX, int startY, int windowX, int windowY) {
            StartX = startX;
            StartY = startY;
            WindowX = windowX;
            WindowY = windowY;
            moving = true;
        }

        public void Reset() {
            moving = false;
        }

        public bool IsMoving() {
            return moving;
        }
    }
}
