/*
 * Holds a SOAP client proxy for the licence server and the XML-serialized types it sends and
 * receives. Each proxy method packs its arguments into an object array in parameter order, calls
 * Invoke with the operation name, and casts the first result to the expected type. The SOAP action
 * and the request and response namespaces come from the attribute on each method.
 * ConnectionDetails travels with every call. Every result carries a Connection_Result with a
 * return code, a message and a verification value, and the logon and key results add a customer id
 * and product keys.
 */
namespace PellaLor.Enterprise.SFConnect {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Web.Services;

    /// <summary>
    /// SOAP client for the licence server. The wire types below share the namespace of Statistics.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PellaLorEnterpriseConnectionSoap", Namespace="http://www.mailfilter.example/enterprise")]
    public class PellaLorEnterpriseConnection : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <summary>
        /// The callers replace this default with Configuration's licence server ("Connect").
        /// </summary>
        public PellaLorEnterpriseConnection() {
            // Default endpoint; assigning Url after construction sends the calls elsewhere.
            this.Url = "http://wks.vendor.example/enterprise/connect/licencing.asmx";
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.mailfilter.example/enterprise/AddProductKey", RequestNamespace="http://www.mailfilter.example/enterprise", ResponseNamespace="http://www.mailfilter.example/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public AddProductKey_Result AddProductKey(string productKey, ConnectionDetails connection) {
            // Invoke throws a SoapException when the server answers with a fault, so such failures
            // reach the caller as exceptions rather than as return codes.
            object[] results = this.Invoke("AddProductKey", new object[] {
                        productKey,
                        connection});
            return ((AddProductKey_Result)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.mailfilter.example/enterprise/ConfirmRegistration", RequestNamespace="http://www.mailfilter.example/enterprise", ResponseNamespace="http://www.mailfilter.example/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Connection_Result ConfirmRegistration(Registration registration, Registration_Installation installation, Registration_Product product, ConnectionDetails connection) {
            // Registration, installation and product details go in one call, and the answer holds
            // only a Connection_Result.
            object[] results = this.Invoke("ConfirmRegistration", new object[] {
                        registration,
                        installation,
                        product,
                        connection});
            return ((Connection_Result)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.mailfilter.example/enterprise/Logon", RequestNamespace="http://www.mailfilter.example/enterprise", ResponseNamespace="http://www.mailfilter.example/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Logon_Result Logon(ConnectionDetails connection) {
            // The answer carries the customer id and the product keys held for this connection.
            object[] results = this.Invoke("Logon", new object[] {
                        connection});
            return ((Logon_Result)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.mailfilter.example/enterprise/Logon12", RequestNamespace="http://www.mailfilter.example/enterprise", ResponseNamespace="http://www.mailfilter.example/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Logon_Result Logon12(ConnectionDetails connection, Registration_Product product, Statistics statistics) {
            // Same answer as Logon, but the request also carries product details and statistics.
            object[] results = this.Invoke("Logon12", new object[] {
                        connection,
                        product,
                        statistics});
            return ((Logon_Result)(results[0]));
        }
    }

    /// <summary>
    /// Sent with every call. The server proves itself by answering
    /// Framework.Hasish(Verificaition + Identity) in Connection_Result.Verification.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class ConnectionDetails {
        /// <summary>
        /// XmlSerializer writes each public field as an element of the same name in the namespace
        /// above, so renaming a field changes the wire format.
        /// </summary>
        public string Identity;
        public string MachineIdentity;
        public string Email;
        /// <summary>
        /// Kept under this spelling because it is also the element name the server receives.
        /// </summary>
        public string Verificaition;
        public int Clients;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class Connection_Result {
        public string Verification;
        public int ReturnCode;
        public string ReturnMessage;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class ProductKeyInfo {
        public string Key;
        public string Verification;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class AddProductKey_Result {
        /// <summary>
        /// Nested result objects are serialized as child elements named after these fields.
        /// </summary>
        public Connection_Result Connection;
        public ProductKeyInfo Key;
        public string CustomerID;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class Logon_Result {
        public Connection_Result Connection;
        public string CustomerId;
        /// <summary>
        /// With IsNullable false, null entries in Keys are left out of the XML rather than written
        /// as nil elements.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ProductKeyInfo[] Keys;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class Registration {
        public string Company;
        public string Contact;
        public string Email;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class Registration_Installation {
        public string Identity;
        public string MachineIdentity;
        public string MailServer;
        public string MailServerVersion;
        public string WindowsOS;
        public string WindowsVersion;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.mailfilter.example/enterprise")]
    public class Registration_Product {
        /// <summary>
        /// A single string, so all the filter GUIDs travel in one element.
        /// </summary>
        public string ModuleFilterGuids;
        public string ModuleMailServer;
        public string ModuleMailServerVersion;
        public string ModuleUserDirectory;
        public string ModuleUserDirectoryVersion;
        public string ProductName;
        public string ProductVersion;
    }
}
