using System.Xml.Serialization;

namespace MaxQuantPLib.MaxQb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432")]
    public delegate void retrieveDataCompletedEventHandler(object sender, retrieveDataCompletedEventArgs e);
}
