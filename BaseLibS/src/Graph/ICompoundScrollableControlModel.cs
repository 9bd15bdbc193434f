namespace BaseLibS.Graph {
    public interface ICompoundScrollableControlModel {
        /// <summary>
        /// Called when the model is attached to a control; sfx is the screen scale factor.
        /// </summary>
        void Register(ICompoundScrollableControl control, float sfx);
        void ProcessCmdKey(Keys2 keyData);
        void InvalidateBackgroundImages();
        void OnSizeChanged();
    }
}
