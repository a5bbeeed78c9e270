/*
 * Client proxy for a remote SOAP web service, together with the data classes sent to and received
 * from it. Each operation comes in two forms: a blocking call, and a Begin/End pair that runs it
 * asynchronously. All of them go through SoapHttpClientProtocol, which serialises the argument
 * array into a document/literal wrapped request and returns the response values in an array whose
 * first element is the result. The classes after the proxy are plain field holders that
 * XmlSerializer maps to elements in the service's XML namespace.
 */
namespace PellaLor.Enterprise.SEMConnect {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these members. The binding attribute gives
    /// the name and XML namespace the operations are bound to, and each SoapDocumentMethod below
    /// repeats that namespace for its request and response elements.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SEM Connection 2.1Soap", Namespace="http://www.pellalor.com/enterprise")]
    public class SEMConnection21 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// The endpoint is fixed here. A caller can point the proxy elsewhere by setting Url after
        /// construction and before the first call; timeouts and credentials keep the base class
        /// defaults.
        /// </summary>
        public SEMConnection21() {
            this.Url = "http://license-host.example/enterprise/connect/license2.asmx";
        }

        /// <summary>
        /// The first attribute argument is the SOAPAction value. Wrapped style puts the parameters
        /// inside one element named after the operation, with a child element per parameter, so
        /// renaming a parameter changes the message on the wire.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/Register", RequestNamespace="http://www.pellalor.com/enterprise", ResponseNamespace="http://www.pellalor.com/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommunicationResultInfo Register(InstallationInfo installation,  RegistrationInfo registration) {
            object[] results = this.Invoke("Register", new object[] {
                        installation,
                        registration});
            // A SOAP fault from the server surfaces as a SoapException from Invoke before this
            // cast is reached.
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Returns at once. The callback runs when the response arrives, and EndRegister must then
        /// be called with the same IAsyncResult to get the result or any exception.
        /// </summary>
        public System.IAsyncResult BeginRegister(InstallationInfo installation,  RegistrationInfo registration, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Register", new object[] {
                        installation,
                        registration}, callback, asyncState);
        }
        
        /// <summary>
        /// If the call has not finished yet, this blocks until it does.
        /// </summary>
        public CommunicationResultInfo EndRegister(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Sends only the installation and gets back the sign-in data that includes product keys
        /// and partner details.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/SignIn", RequestNamespace="http://www.pellalor.com/enterprise", ResponseNamespace="http://www.pellalor.com/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public SignInResultInfo SignIn(InstallationInfo installation) {
            object[] results = this.Invoke("SignIn", new object[] {
                        installation});
            return ((SignInResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Same Begin/End pattern as Register, for SignIn.
        /// </summary>
        public System.IAsyncResult BeginSignIn(InstallationInfo installation, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SignIn", new object[] {
                        installation}, callback, asyncState);
        }
        
        public SignInResultInfo EndSignIn(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SignInResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Each array is written as a wrapper element with one child element per item.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/UpdateProductInfo", RequestNamespace="http://www.pellalor.com/enterprise", ResponseNamespace="http://www.pellalor.com/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommunicationResultInfo UpdateProductInfo(InstallationInfo installation, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] ModuleInfo[] presentModules, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] DependencyInfo[] dependencies) {
            object[] results = this.Invoke("UpdateProductInfo", new object[] {
                        installation,
                        presentModules,
                        dependencies});
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous form of UpdateProductInfo; EndUpdateProductInfo returns its result.
        /// </summary>
        public System.IAsyncResult BeginUpdateProductInfo(InstallationInfo installation, ModuleInfo[] presentModules, DependencyInfo[] dependencies, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("UpdateProductInfo", new object[] {
                        installation,
                        presentModules,
                        dependencies}, callback, asyncState);
        }
        
        public CommunicationResultInfo EndUpdateProductInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Sends per-filter and per-domain totals in one request, with the same array layout as
        /// UpdateProductInfo.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/UpdateStatistics", RequestNamespace="http://www.pellalor.com/enterprise", ResponseNamespace="http://www.pellalor.com/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommunicationResultInfo UpdateStatistics(InstallationInfo installation, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] FilterStatisticsInfo[] statistics, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] DomainStatistics[] domainStatistics) {
            object[] results = this.Invoke("UpdateStatistics", new object[] {
                        installation,
                        statistics,
                        domainStatistics});
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous form of UpdateStatistics; EndUpdateStatistics returns its result.
        /// </summary>
        public System.IAsyncResult BeginUpdateStatistics(InstallationInfo installation, FilterStatisticsInfo[] statistics, DomainStatistics[] domainStatistics, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("UpdateStatistics", new object[] {
                        installation,
                        statistics,
                        domainStatistics}, callback, asyncState);
        }
        
        public CommunicationResultInfo EndUpdateStatistics(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((CommunicationResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Sends one product key string and returns the same shape as SignIn.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.pellalor.com/enterprise/AddProductKey", RequestNamespace="http://www.pellalor.com/enterprise", ResponseNamespace="http://www.pellalor.com/enterprise", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public SignInResultInfo AddProductKey(InstallationInfo installation, string newProductkey) {
            object[] results = this.Invoke("AddProductKey", new object[] {
                        installation,
                        newProductkey});
            return ((SignInResultInfo)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous form of AddProductKey; EndAddProductKey returns its result.
        /// </summary>
        public System.IAsyncResult BeginAddProductKey(InstallationInfo installation, string newProductkey, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddProductKey", new object[] {
                        installation,
                        newProductkey}, callback, asyncState);
        }
        
        public SignInResultInfo EndAddProductKey(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SignInResultInfo)(results[0]));
        }
    }
    
    /// <summary>
    /// Sent with every operation. Each public field becomes a child element, in the order declared.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class InstallationInfo {
        public string Identity;
        
        public string MachineKey;
        
        public string ContactEmail;
        
        public int Clients;
        
        public string Verification;
    }
    
    /// <summary>
    /// Totals for one domain. The fields are long, so counts do not wrap at the 32-bit limit.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class DomainStatistics {
        public string Domain;
        
        public long Processed;
        
        public long Blocked;
        
        public long Ignored;
        
        public long UserBlocked;
        
        public long UserUnBlocked;
        
        public long UserIgnored;
    }
    
    /// <summary>
    /// Totals for one filter, keyed by FilterGUID. UserIgnored comes before UserUnBlocked here, the
    /// reverse of DomainStatistics, and because elements follow field order the two types differ on
    /// the wire.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class FilterStatisticsInfo {
        public string FilterGUID;
        
        public long Processed;
        
        public long Blocked;
        
        public long Ignored;
        
        public long UserBlocked;
        
        public long UserIgnored;
        
        public long UserUnBlocked;
    }
    
    /// <summary>
    /// Name and version pair, sent as an array to UpdateProductInfo.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class DependencyInfo {
        public string Name;
        
        public string Version;
    }
    
    /// <summary>
    /// One entry per module reported to UpdateProductInfo. Date is serialised as an xs:dateTime
    /// element.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class ModuleInfo {
        public string Filename;
        
        public bool IsAssembly;
        
        public string Version;
        
        public System.DateTime Date;
    }
    
    /// <summary>
    /// Appears only inside SignInResultInfo.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class PartnerInfo {
        public string PartnerID;
        
        public string Company;
        
        public string Contact;
        
        public string Email;
    }
    
    /// <summary>
    /// Returned in SignInResultInfo.ProductKeys, one entry per key.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class ProductKeyInfo {
        public string ProductKey;
        
        public string ProductKeyData;
    }
    
    /// <summary>
    /// Holds a CommunicationResultInfo rather than deriving from it, so callers read the outcome of
    /// a sign-in from Results.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class SignInResultInfo {
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ProductKeyInfo[] ProductKeys;
        public CommunicationResultInfo Results;

        public PartnerInfo Partner;
        
        public string CustomerID;
    }
    
    /// <summary>
    /// Returned directly by Register, UpdateProductInfo and UpdateStatistics, and nested in
    /// SignInResultInfo.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class CommunicationResultInfo {
        public int Code;
        
        public string Message;
        
        public string Verification;
    }
    
    /// <summary>
    /// Sent as the second argument of Register.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.pellalor.com/enterprise")]
    public class RegistrationInfo {
        public string Company;
        
        public string Contact;
        
        public string Email;
    }
}
