using System.Windows.Forms;


namespace MaxQuantPLib.MaxQb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432")]
    public delegate void loginCompletedEventHandler(object sender, loginCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432")]
    public delegate void validParameterValuesCompletedEventHandler(object sender, validParameterValuesCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.1432")]
    public delegate void uploadDataCompletedEventHandler(object sender, uploadDataCompletedEventArgs e);
}
