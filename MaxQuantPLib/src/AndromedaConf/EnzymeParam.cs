/*
 * Holds a list of enzyme names as a string-array parameter and converts it to and from
 * comma-separated text. It also keeps an editor control in step with it, and counts as modified
 * once its entries differ from the starting ones.
 */
using System;
using BaseLibS.Param;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MaxQuantPLib.AndromedaConf
{
    /// <summary>
    /// Summary description for EnzymeParam.
    /// </summary>
    [Serializable]
    public class EnzymeParam : Parameter<string[]>
    {
        /// <summary>
        /// Kept out of serialization and set only by CreateControl, which must run before either
        /// sync method uses it.
        /// </summary>
        [NonSerialized]
        private EnzymeControl control;

        public EnzymeParam(string name)
            : this(name, new string[] { })
        {
        }

        public EnzymeParam(string name, string[] value)
            : base(name)
        {
            Value = value;
            // Default gets its own array copy, so IsModified compares against the starting entries
            // rather than against an array shared with Value.
            Default = (string[])value.Clone();                    
        }

        public override string StringValue
        {
            get
            { 
                return StringUtils.Concat(",", Value);
            }
            set {
                // Blank text yields no entries rather than one empty entry, while "a,b" splits
                // into two untrimmed entries.
                if (value.Trim().Length == 0)
                {
                    Value = new string[] { };
                }
                else
                    Value = value.Split(',');                
            }
        }


        public override bool IsModified
        {
            get { return ArrayUtils.EqualArrays(Value, Default) == false; }
        }

        public override void SetValueFromControl()
        {
            Value = control.Value;
        }
        
        public override void UpdateControlFromValue()
        {
            control.Value = Value;
        }

        public override float Height
        {
            get { return 370; }
        }

        public override void Clear()
        {
            Value = new string[] { };
        }

        public override object CreateControl()
        {
            return control = new EnzymeControl() { Value = this.Value }; ;
        }
    }
}
