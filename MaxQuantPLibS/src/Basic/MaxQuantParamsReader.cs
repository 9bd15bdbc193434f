/*
 * Fills settings objects by reflection from text read out of mqpar.xml. A subclass's Read parses
 * the file and passes each recognised setting's raw text and its InputParameter descriptor to
 * SetScalar or SetArray. Both first store the descriptor's DefaultValue into the member of the
 * target object named by VariableName. They then overwrite it with the text converted to the
 * descriptor's Type. The member is looked up first as a public field and only then as a public
 * property, so the name must match one of the two on the target's runtime type.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Fragment;

namespace MaxQuantPLibS.Basic{
    /// <summary>
    /// Reads XML files of the type mqpar.xml containing MaxQuant settings.
    /// </summary>
    public abstract class MaxQuantParamsReader {

        /// <summary>
        /// Implementations parse the file at filePath and write the values into the settings object
        /// they were built with.
        /// </summary>
        public abstract void Read(string filePath);

        /// <summary>
        /// Converts each string of s into one element of the array type given by item.Type and
        /// stores the whole array in item's member on o. For example, s = {"1", "2"} with Type
        /// int[] stores new int[]{1, 2}. An element that fails to parse ends the call with the
        /// parser's exception.
        /// </summary>
        protected static void SetArray(string[] s, InputParameter item, object o){
            // Because the default is written first, the member already holds it if a conversion
            // below throws partway.
            SetDefaultValue(item, o);
            if (item.Type == typeof(string[])){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    fvg.SetValue(o, s);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, s);
                }
            }
            else if (item.Type == typeof(FastaFileInfo[])){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    // Each string becomes its own FastaFileInfo through the string constructor, in
                    // the order of s.
                    FastaFileInfo[] f = new FastaFileInfo[s.Length];
                    for (int i = 0; i < f.Length; i++){
                        f[i] = new FastaFileInfo(s[i]);
                    }
                    fvg.SetValue(o, f);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    FastaFileInfo[] f = new FastaFileInfo[s.Length];
                    for (int i = 0; i < f.Length; i++){
                        f[i] = new FastaFileInfo(s[i]);
                    }
                    vg.SetValue(o, f);
                }
            }
            else if (item.Type == typeof(short[])){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    short[] sa = new short[s.Length];
                    for (int i = 0; i < sa.Length; i++){
                        // short.Parse uses the current culture and throws on text with no valid
                        // number or outside -32768 to 32767.
                        sa[i] = short.Parse(s[i]);
                    }
                    fvg.SetValue(o, sa);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    short[] sa = new short[s.Length];
                    for (int i = 0; i < sa.Length; i++){
                        sa[i] = short.Parse(s[i]);
                    }
                    vg.SetValue(o, sa);
                }
            }
            else if (item.Type == typeof(int[])){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    int[] ia = new int[s.Length];
                    for (int i = 0; i < ia.Length; i++){
                        // Unlike the double case in SetScalar, int.Parse here is not given the
                        // invariant culture.
                        ia[i] = int.Parse(s[i]);
                    }
                    fvg.SetValue(o, ia);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    int[] ia = new int[s.Length];
                    for (int i = 0; i < ia.Length; i++){
                        ia[i] = int.Parse(s[i]);
                    }
                    vg.SetValue(o, ia);
                }
            }
            else if (item.Type == typeof(bool[])){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    bool[] ba = new bool[s.Length];
                    for (int i = 0; i < ba.Length; i++){
                        // bool.Parse accepts only True or False, ignoring case and surrounding
                        // white space, so text such as 1 throws.
                        ba[i] = bool.Parse(s[i]);
                    }
                    fvg.SetValue(o, ba);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    bool[] ba = new bool[s.Length];
                    for (int i = 0; i < ba.Length; i++){
                        ba[i] = bool.Parse(s[i]);
                    }
                    vg.SetValue(o, ba);
                }
            }
            else if (item.Type == typeof(string[][])){
            }
            else{
                throw new Exception("Unknown type: " + item.Type);
            }
        }

        /// <summary>
        /// Stores item.DefaultValue into the field or property named item.VariableName on o. The
        /// value must be assignable to that member's type, since FieldInfo.SetValue and
        /// PropertyInfo.SetValue reject mismatches with an ArgumentException.
        /// </summary>
        private static void SetDefaultValue(InputParameter item, object o){
            System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
            if (fvg != null){
                fvg.SetValue(o, item.DefaultValue);
            }
            else{
                System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                vg.SetValue(o, item.DefaultValue);
            }
        }

        /// <summary>
        /// Converts one text value to item.Type and stores it on o. A null s keeps the default. An
        /// empty string is stored as is for string members and fails to parse for the numeric and
        /// bool types.
        /// </summary>
        protected static void SetScalar(string s, InputParameter item, object o){
            SetDefaultValue(item, o);
            if (s == null){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    fvg.SetValue(o, item.DefaultValue);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, item.DefaultValue);
                }
            }
            else if (item.Type == typeof(int)){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    fvg.SetValue(o, int.Parse(s));
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, int.Parse(s));
                }
            }
            else if (item.Type == typeof(bool)){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    fvg.SetValue(o, bool.Parse(s));
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, bool.Parse(s));
                }
            }
            else if (item.Type == typeof(byte)){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    // byte.Parse accepts 0 to 255 only, so "256" or "-1" throws an
                    // OverflowException.
                    fvg.SetValue(o, byte.Parse(s));
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, byte.Parse(s));
                }
            }
            else if (item.Type == typeof(double)){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                // The invariant culture makes the dot the decimal separator on any machine locale,
                // so "0.01" always reads as one hundredth.
                double x = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                // Values beyond ±1.7958954417274534e+308 are clamped to that bound, so an infinity
                // parsed from the text is stored as a finite number. A NaN passes both Math calls
                // unchanged.
                x = Math.Min(x, 1.7958954417274534e+308);
                x = Math.Max(x, -1.7958954417274534e+308);
                if (fvg != null){
                    fvg.SetValue(o, x);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, x);
                }
            }
            else if (item.Type == typeof(string)){
                System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
                if (fvg != null){
                    // The text is stored exactly as buffered, without trimming.
                    fvg.SetValue(o, s);
                }
                else{
                    System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                    vg.SetValue(o, s);
                }
            }
            else{
                throw new Exception("Unknown type: " + item.Type);
            }
        }



    }




}
