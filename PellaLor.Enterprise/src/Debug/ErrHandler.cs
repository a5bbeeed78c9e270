/*
 * SOAP client for a remote PublishException operation, which takes one XML node and returns
 * nothing. The constructor sets a default endpoint that callers may replace through Url before
 * calling. PublishException blocks until the service replies. BeginPublishException starts the
 * same call and returns at once, and its result is collected by passing the returned IAsyncResult
 * to EndPublishException.
 */
namespace PellaLor.Enterprise.Debug {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Xml;
    using System.Web.Services;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ErrHandlerSoap", Namespace="http://www.vendor.example/enterprise/debug/")]
    public class ErrHandler : System.Web.Services.Protocols.SoapHttpClientProtocol {

        public ErrHandler() {
            this.Url = "http://wks.vendor.example/enterprise/debug/errhandler.asmx";
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/enterprise/debug/PublishException", RequestNamespace="http://www.vendor.example/enterprise/debug/", ResponseNamespace="http://www.vendor.example/enterprise/debug/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void PublishException(System.Xml.XmlNode exception) {
            // A SOAP fault or transport error comes back here as an exception.
            this.Invoke("PublishException", new object[] {
                        exception});
        }

        public System.IAsyncResult BeginPublishException(System.Xml.XmlNode exception, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PublishException", new object[] {
                        exception}, callback, asyncState);
        }

        public void EndPublishException(System.IAsyncResult asyncResult) {
            // Errors from the asynchronous call are raised here, not in the Begin call.
            this.EndInvoke(asyncResult);
        }
    }
}
