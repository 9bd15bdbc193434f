/*
 * Parses an mqpar.xml file in one forward pass with XmlTextReader, turning reader events into
 * start, end and text callbacks. Children of the root are top-level settings. Those found in
 * mqpar.map collect their text and are stored through SetScalar or SetArray. The parameterGroups
 * and msmsParamsArray sections instead switch mode flags, so nested elements build GroupParams and
 * FragmentSpectrumSettings objects field by field. The handlers share buffer, currentArray and
 * currentItem, which are reset after each value is stored.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using MsLib.Fragment;
using BaseLibS.Util;

namespace MaxQuantPLibS.Basic{

    /// <summary>
    /// Reads XML files of the type mqpar.xml containing MaxQuant settings.
    /// </summary>
    public class MaxQuantParamsReaderV000 : MaxQuantParamsReader {

        /// <summary>
        /// These flags are set when the matching top-level element opens and cleared when it
        /// closes. The first two route nested elements, and the third makes Characters drop text.
        /// </summary>
        protected bool inParameterGroups;
        protected bool inMsmsParamsArray;
        protected bool inUnknownParameter;

        /// <summary>
        /// Holds the text of the element being read and is cleared after each value is used, so
        /// values do not run together.
        /// </summary>
        protected readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// Collects the values of the array setting being read, one per child element, in document
        /// order.
        /// </summary>
        protected readonly List<string> currentArray = new List<string>();

        protected InputParameter currentItem;

        protected readonly MaxQuantParams mqpar;

        protected readonly List<GroupParams> tmpGroups = new List<GroupParams>();
        protected readonly List<FragmentSpectrumSettings> tmpMsmsParams = new List<FragmentSpectrumSettings>();

        public MaxQuantParamsReaderV000(MaxQuantParams mqpar){
            this.mqpar = mqpar;
        }

        /// <summary>
        /// Returns the group being filled, which requires a parameterGroup element to have opened
        /// before any of its fields.
        /// </summary>
        private GroupParams CurrentGroup{
            get{ return tmpGroups[tmpGroups.Count - 1]; }
        }

        private FragmentSpectrumSettings CurrentMsmsParams{
            get{ return tmpMsmsParams[tmpMsmsParams.Count - 1]; }
        }

        public override void Read(string filePath){
            // Counts the open elements around the current node: 0 at the root, 1 for top-level
            // settings, and more for anything nested inside them.
            int elementDepth = 0;
            Stream z = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            XmlTextReader r = new XmlTextReader(new StreamReader(z));
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            r.XmlResolver = null;
            while (r.Read()){
                if (r.NodeType == XmlNodeType.Element){
                    string qName = r.Name;
                    // The reader reports no separate EndElement for a self-closing element, so the
                    // end handler is called here and the depth is left unchanged.
                    bool closeElement = r.IsEmptyElement;
                    if (elementDepth == 1){
                        StartElementToplevel(qName);
                        if (closeElement){
                            EndElementToplevel(qName);
                        }
                    }
                    else if (elementDepth > 1){
                        StartElement(qName);
                        if (closeElement){
                            EndElement(qName);
                        }
                    }

                    if (!closeElement){
                        elementDepth++;
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement){
                    // Decrementing first restores the depth the element had at its start, so its
                    // start and end handlers are picked at the same level.
                    elementDepth--;
                    if (elementDepth == 1){
                        EndElementToplevel(r.Name);
                    }
                    else if (elementDepth > 1){
                        EndElement(r.Name);
                    }
                }
                else if (r.NodeType == XmlNodeType.Text){
                    // Only Text nodes are buffered, because indentation between elements arrives
                    // as Whitespace nodes and never reaches the buffer.
                    Characters(r.Value, 0, r.Value.Length);
                }
            }
            r.Close();
        }

        /// <summary>
        /// Inside a section, the wrapper element starts a new object and any other element selects
        /// a field of the newest one. Outside both sections, nested elements do nothing here.
        /// </summary>
        protected virtual void StartElement(string qName){
            if (inParameterGroups){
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
                    FragmentSpectrumSettings fss = new FragmentSpectrumSettings();
                    tmpMsmsParams.Add(fss);
                }
                else{
                    StartElementFss(qName);
                }
            }
        }

        /// <summary>
        /// A known setting becomes currentItem, while an unrecognised top-level name suppresses
        /// text until it closes.
        /// </summary>
        protected virtual void StartElementToplevel(string qName){
            if (mqpar.map.ContainsKey(qName)){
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

        /// <summary>
        /// For a top-level array setting, each closing child pushes its text as one item, so
        /// children holding a and b yield currentArray {a, b}.
        /// </summary>
        protected virtual void EndElement(string qName){
            if (inParameterGroups){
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
        /// Stores the collected value or publishes a finished section. mqpar.groups is replaced as
        /// a whole, while each MS/MS setting is added under its Name.
        /// </summary>
        protected virtual void EndElementToplevel(string qName){
            if (mqpar.map.ContainsKey(qName)){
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
                foreach (FragmentSpectrumSettings fss in tmpMsmsParams){
                    mqpar.msmsParams.Add(fss.Name, fss);
                }
                tmpMsmsParams.Clear();
                inMsmsParamsArray = false;
            }
            else{
                inUnknownParameter = false;
            }
        }

        protected virtual void Characters(string buf, int offset, int len){
            if (inUnknownParameter){
                return;
            }
            else{
                buffer.Append(buf, offset, len);
            }
        }


        protected void StartElementFss(string qName){
            if (CurrentMsmsParams.map.ContainsKey(qName)){
                currentItem = CurrentMsmsParams.map[qName];
            }
        }

        protected void EndElementFss(string qName){
            if (CurrentMsmsParams.map.ContainsKey(qName)){
                if (currentItem.IsArray){
                    SetArray(currentArray.ToArray(), currentItem, CurrentMsmsParams);
                    currentArray.Clear();
                }
                else{
                    SetScalar(buffer.ToString(), currentItem, CurrentMsmsParams);
                    buffer.Clear();
                }
                currentItem = null;
            }
            else if (currentItem != null && currentItem.IsArray){
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        protected void StartElementGroup(string qName){
            if (CurrentGroup.map.ContainsKey(qName)){
                currentItem = CurrentGroup.map[qName];
            }
        }

        /// <summary>
        /// A closing tag not in the group's map adds an array item when an array field is open.
        /// When no field is open, the buffer is cleared so stray text does not carry into the next
        /// field.
        /// </summary>
        protected void EndElementGroup(string qName){
            if (CurrentGroup.map.ContainsKey(qName)){
                if (currentItem.IsArray){
                    SetArray(currentArray.ToArray(), currentItem, CurrentGroup);
                    currentArray.Clear();
                }
                else{
                    SetScalar(buffer.ToString(), currentItem, CurrentGroup);
                    buffer.Clear();
                }
                currentItem = null;
            }
            else if (currentItem != null && currentItem.IsArray){
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
            else if (currentItem == null){
                buffer.Clear();
            }
        }
    }
}
