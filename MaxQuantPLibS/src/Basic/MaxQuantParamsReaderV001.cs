/*
 * Extends the V000 parser with FASTA entries stored as nested elements. A top-level name listed in
 * mqpar.mapFasta switches to FASTA mode, each FastaFileInfo child creates a new FastaFileInfo, and
 * its child elements are set as scalars through that object's own map. The finished list is
 * assigned to mqpar as one array when the FASTA element closes. All other elements are handled as
 * in the base class, with the FASTA checks placed first in each handler.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace MaxQuantPLibS.Basic{

    /// <summary>
    /// Reads XML files of the type mqpar.xml containing MaxQuant settings.
    /// </summary>
    public class MaxQuantParamsReaderV001 : MaxQuantParamsReaderV000 {

        /// <summary>
        /// True between the opening and closing of the top-level FASTA element.
        /// </summary>
        private bool inFasta;
        /// <summary>
        /// Kept apart from currentItem so that fields inside an entry do not replace the top-level
        /// FASTA descriptor, which is needed when the section closes.
        /// </summary>
        private InputParameter currentItemFasta;

        /// <summary>
        /// Holds the entries built so far; the last one is being filled.
        /// </summary>
        private readonly List<FastaFileInfo> tmpFastaArray = new List<FastaFileInfo>();

        public MaxQuantParamsReaderV001(MaxQuantParams mqpar) : base(mqpar){
        }

        private FastaFileInfo CurrentFasta{
            get{ return tmpFastaArray[tmpFastaArray.Count - 1]; }
        }

        protected override void StartElementToplevel(string qName){
            // This check comes before mqpar.map, since the same name is also read from map below
            // and would otherwise take the ordinary setting branch. The name must be present in
            // both dictionaries, or the indexer throws KeyNotFoundException.
            if (mqpar.mapFasta.ContainsKey(qName)){
                inFasta = true;
                currentItem = mqpar.map[qName];
            }
            else if (mqpar.map.ContainsKey(qName)){
                currentItem = mqpar.map[qName];
            }
            else if (qName == "parameterGroups"){
                inParameterGroups = true;
            }
            else if (qName == "msmsParamsArray"){
                inMsmsParamsArray = true;
            }
            else{
                inUnknownParameter = true;
            }
        }

        protected override void EndElementToplevel(string qName){
            if (mqpar.mapFasta.ContainsKey(qName)){
                // The built objects are assigned directly, with no default written first and no
                // string parsing as in SetArray.
                SetFastaArray(tmpFastaArray.ToArray(), currentItem, mqpar);
                tmpFastaArray.Clear();
                currentItem = null;
                inFasta = false;
            }
            else if (mqpar.map.ContainsKey(qName)){
                if (currentItem.IsArray){
                    SetArray(currentArray.ToArray(), currentItem, mqpar);
                    currentArray.Clear();
                }
                else{
                    SetScalar(buffer.ToString(), currentItem, mqpar);
                    buffer.Clear();
                }
                currentItem = null;
            }
            else if (qName == "parameterGroups"){
                mqpar.groups = tmpGroups.ToArray();
                tmpGroups.Clear();
                inParameterGroups = false;
            }
            else if (qName == "msmsParamsArray"){
                foreach (var fss in tmpMsmsParams){
                    mqpar.msmsParams.Add(fss.Name, fss);
                }
                tmpMsmsParams.Clear();
                inMsmsParamsArray = false;
            }
            else{
                inUnknownParameter = false;
            }
        }

        /// <summary>
        /// Assigns the array to the public field, or else the property, named item.VariableName.
        /// </summary>
        private static void SetFastaArray(FastaFileInfo[] s, InputParameter item, MaxQuantParams o){
            System.Reflection.FieldInfo fvg = o.GetType().GetField(item.VariableName);
            if (fvg != null){
                fvg.SetValue(o, s);
            }
            else{
                System.Reflection.PropertyInfo vg = o.GetType().GetProperty(item.VariableName);
                vg.SetValue(o, s);
            }
        }

        protected override void StartElement(string qName){
            if (inFasta){
                // Each FastaFileInfo element opens a fresh entry with the parameterless
                // constructor, and other names select one of its fields.
                if (qName.Equals("FastaFileInfo")){
                    FastaFileInfo ffi = new FastaFileInfo();
                    tmpFastaArray.Add(ffi);
                }
                else{
                    StartElementFasta(qName);
                }
            }
            else if (inParameterGroups){
                if (qName.Equals("parameterGroup")){
                    GroupParams g = new GroupParams();
                    tmpGroups.Add(g);
                }
                else{
                    StartElementGroup(qName);
                }
            }
            else if (inMsmsParamsArray){
                if (qName.Equals("msmsParams")){
                    var fss = new MsLib.Fragment.FragmentSpectrumSettings();
                    tmpMsmsParams.Add(fss);
                }
                else{
                    StartElementFss(qName);
                }
            }
        }

        private void StartElementFasta(string qName){
            if (CurrentFasta.map.ContainsKey(qName)){
                currentItemFasta = CurrentFasta.map[qName];
            }
        }

        protected override void EndElement(string qName){
            if (inFasta){
                EndElementFasta(qName);
            }
            else if (inParameterGroups){
                EndElementGroup(qName);
            }
            else if (inMsmsParamsArray){
                EndElementFss(qName);
            }
            else if (currentItem != null && currentItem.IsArray){
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        /// <summary>
        /// Every field of an entry is scalar: its text goes through SetScalar onto the newest
        /// entry, and the buffer is then cleared.
        /// </summary>
        private void EndElementFasta(string qName){
            if (CurrentFasta.map.ContainsKey(qName)){
                SetScalar(buffer.ToString(), currentItemFasta, CurrentFasta);
                buffer.Clear();
                currentItemFasta = null;
            }
        }
    }
}
