/*
 * Turns a tree of plain parameters into their Windows Forms counterparts for display in a
 * ParameterPanel. ConvertAll walks every group and replaces each entry with the result of Convert.
 * Convert asks ConvertByType for a replacement and copies name, help and visibility onto it. For
 * parameters with sub-parameters, ConvertByType first converts the nested sets in place through
 * ConvertAll, so the recursion reaches any depth. GetHeight predicts the height a ParameterPanel
 * gives a set, and the sub-parameter editors use it for their own heights.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// Replaces plain parameters by their Windows Forms versions, which create controls and copy
    /// values between control and parameter. Name, help, visibility, value, default and the
    /// choices are kept; sub-parameters are converted too. Parameters of other kinds (already
    /// converted ones, or those that bring their own control) stay as they are.
    /// </summary>
    public static class WinFormsParameterFactory {
        public static Parameter Convert(Parameter p) {
            Parameter result = ConvertByType(p);
            // When there is no match the parameter is kept as it is, so converting twice changes
            // nothing.
            if (result == null) {
                return p;
            }
            // The constructors already receive Name; Help and Visible are copied only here, which
            // applies them to every converted kind.
            result.Name = p.Name;
            result.Help = p.Help;
            result.Visible = p.Visible;
            return result;
        }

        /// <summary>
        /// The Windows Forms version of a parameter of exactly one of the plain types, else null.
        /// </summary>
        private static Parameter ConvertByType(Parameter p) {
            // Types are compared exactly rather than with is, so subclasses, the Wf classes among
            // them, fall through to null and are left unchanged.
            System.Type t = p.GetType();
            if (t == typeof(BoolParam)) {
                BoolParam q = (BoolParam) p;
                return new BoolParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(IntParam)) {
                IntParam q = (IntParam) p;
                return new IntParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(DoubleParam)) {
                DoubleParam q = (DoubleParam) p;
                return new DoubleParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(StringParam)) {
                StringParam q = (StringParam) p;
                return new StringParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(SingleChoiceParam)) {
                SingleChoiceParam q = (SingleChoiceParam) p;
                return new SingleChoiceParamWf(q.Name, q.Value) {Default = q.Default, Values = q.Values};
            }
            if (t == typeof(MultiChoiceParam)) {
                MultiChoiceParam q = (MultiChoiceParam) p;
                MultiChoiceParamWf r = new MultiChoiceParamWf(q.Name, q.Value) {Default = q.Default, Values = q.Values};
                // Presets are copied pair by pair by index, so the names and the selectors must
                // line up one to one.
                for (int i = 0; i < q.DefaultSelectorNames.Count; i++) {
                    r.AddDefaultSelector(q.DefaultSelectorNames[i], q.DefaultSelectors[i]);
                }
                return r;
            }
            if (t == typeof(FileParam)) {
                FileParam q = (FileParam) p;
                return new FileParamWf(q.Name, q.Value) {Default = q.Default, Filter = q.Filter, Save = q.Save};
            }
            if (t == typeof(FolderParam)) {
                FolderParam q = (FolderParam) p;
                return new FolderParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(MultiFileParam)) {
                MultiFileParam q = (MultiFileParam) p;
                return new MultiFileParamWf(q.Name, q.Value) {Default = q.Default, Filter = q.Filter};
            }
            if (t == typeof(MultiStringParam)) {
                MultiStringParam q = (MultiStringParam) p;
                return new MultiStringParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(BoolWithSubParams)) {
                BoolWithSubParams q = (BoolWithSubParams) p;
                // The nested sets are converted in place before they are handed over, so the new
                // parameter shares the same Parameters objects as the old one.
                ConvertAll(q.SubParamsTrue);
                ConvertAll(q.SubParamsFalse);
                return new BoolWithSubParamsWf(q.Name, q.Value) {
                    Default = q.Default, SubParamsTrue = q.SubParamsTrue, SubParamsFalse = q.SubParamsFalse,
                    ParamNameWidth = q.ParamNameWidth, TotalWidth = q.TotalWidth
                };
            }
            if (t == typeof(SingleChoiceWithSubParams)) {
                SingleChoiceWithSubParams q = (SingleChoiceWithSubParams) p;
                // Each item's set is converted in place in the same way.
                foreach (Parameters sub in q.SubParams) {
                    ConvertAll(sub);
                }
                return new SingleChoiceWithSubParamsWf(q.Name, q.Value) {
                    Default = q.Default, Values = q.Values, SubParams = q.SubParams,
                    ParamNameWidth = q.ParamNameWidth, TotalWidth = q.TotalWidth
                };
            }
            if (t == typeof(FastaFilesParam)) {
                FastaFilesParam q = (FastaFilesParam) p;
                return new FastaFilesParamWf(q.Name, q.Value) {Default = q.Default};
            }
            if (t == typeof(Ms1LabelParam)) {
                Ms1LabelParam q = (Ms1LabelParam) p;
                return new Ms1LabelParamWf(q.Name, q.Value) {Default = q.Default, Values = q.Values};
            }
            return null;
        }

        /// <summary>
        /// Converts every parameter of every group in place.
        /// </summary>
        public static void ConvertAll(Parameters parameters) {
            if (parameters == null) {
                return;
            }
            for (int i = 0; i < parameters.GroupCount; i++) {
                // Entries are replaced through the list indexer, so each group keeps its list
                // object and its order.
                IList<Parameter> list = parameters.GetGroup(i).ParameterList;
                for (int j = 0; j < list.Count; j++) {
                    list[j] = Convert(list[j]);
                }
            }
        }

        /// <summary>
        /// The height a ParameterPanel needs for the parameters.
        /// </summary>
        public static float GetHeight(Parameters parameters) {
            if (parameters == null) {
                return 0;
            }
            float h = 0;
            for (int i = 0; i < parameters.GroupCount; i++) {
                ParameterGroup g = parameters.GetGroup(i);
                // The 28 matches a named group's header in ParameterPanel: 24 high plus 2 above
                // and 2 below.
                if (!string.IsNullOrEmpty(g.Name)) {
                    h += 28;
                }
                // Each visible parameter adds its row height, at least 20, plus 2 for its
                // control's margins, and hidden ones add nothing. A named group with visible
                // parameters of heights 20 and 100 gives 28 + 22 + 102 = 152.
                h += g.ParameterList.Where(p => p.Visible).Sum(p => System.Math.Max(20, p.Height) + 2);
            }
            return h;
        }
    }
}
