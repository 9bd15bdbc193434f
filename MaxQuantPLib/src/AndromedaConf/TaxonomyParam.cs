/*
 * Holds an integer taxonomy id as a parameter and keeps it in step with a TaxonomyControl. Only
 * CreateControl sets the control field. SetValueFromControl reads the control's Id, so
 * CreateControl must run before it. UpdateControlFromValue returns without doing anything when no
 * control exists yet.
 */
using System;
using System.Windows.Forms;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Util;

namespace MaxQuantPLib.AndromedaConf
{
    public class TaxonomyParam : Parameter<int>
    {
        /// <summary>
        /// NonSerialized, so after deserialization this is null until CreateControl runs again.
        /// </summary>
        [NonSerialized] private TaxonomyControl control;

        public TaxonomyParam(string name, int value) : base(name)
        {
            Value = value;
            Default = value;
        }

        #region IParameter Members
        public override string StringValue
        {
            get { return Parser.ToString(Value); }
            // Int32.Parse throws on text that is not a whole number, for example "12a".
            set { Value = Int32.Parse(value); }
        }

        public override void SetValueFromControl()
        {
            Value = control.Id;
        }

        public override void UpdateControlFromValue()
        {
            if (control == null)
                return;
            control.Id = Value;
        }

        public override void Clear()
        {
            Value = 0;
        }

        public override object CreateControl()
        {
            var c = control = new TaxonomyControl {Id = Value};
            return c;
        }
        #endregion
    }
}
