/*
 * A label modification at a peptide terminus; IsNterminal tells which end it is on.
 */
namespace MaxQuantPLibS.Basic {
    public class TerminalLabel : LabelModification {
        public TerminalLabel(string name, string formula, bool isNterminal) : base(name, formula) {
            IsNterminal = isNterminal;
        }

        public bool IsNterminal { get; }
    }
}
