using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web.Services;

namespace MaxQuantPLib.MaxQb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432")]
    public delegate void retrieveDataCompletedEventHandler(object sender, retrieveDataCompletedEventArgs e);
}
