// Stands in for the vendor's licence server (the SOAP service that SFConnect's
// PellaLorEnterpriseConnection calls) and for its error-report service (the SOAP service that
// PellaLor.Enterprise's ErrHandler posts to). Both are served on 127.0.0.1.
// The licence service always refuses: every call gets ReturnCode 403 with a message and the
// verification the client checks, Framework.Hasish(Verificaition + Identity); no product key
// is ever returned. Each error report is kept as a file in the reports folder.
namespace PellaLor.Stubs {
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml;
    using PellaLor.Enterprise;

    public sealed class LicenceServer {
        const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        const string LicenceNs = "http://www.mailfilter.example/enterprise";
        const string DebugNs = "http://www.vendor.example/enterprise/debug/";
        const string Refusal = "The licence server refuses: this server grants no licence and no product key.";

        static string _reports;
        static int _reportCount = 0;

        /// <summary>
        /// LicenceServer.exe port reportsFolder
        /// </summary>
        public static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: LicenceServer.exe <port> <reports folder>");
                return 2;
            }
            _reports = Directory.CreateDirectory(args[1]).FullName;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Int32.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/, reports in " + _reports);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                try {
                    Answer(context);
                } catch (Exception e) {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Dispatches on the element inside the SOAP body; an unknown or malformed call gets a fault.
        /// </summary>
        static void Answer(HttpListenerContext context) {
            XmlDocument reply = new XmlDocument();
            reply.LoadXml("<soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body/></soap:Envelope>");
            XmlElement body = (XmlElement)reply.DocumentElement.FirstChild;
            int status = 200;
            string call = "?";
            try {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement operation = FirstElement(request.DocumentElement["Body", SoapNs]);
                call = operation.LocalName;
                if (operation.NamespaceURI == DebugNs && call == "PublishException")
                    Keep(operation, Add(body, "PublishExceptionResponse", DebugNs, null));
                else if (operation.NamespaceURI == LicenceNs && Array.IndexOf(new string[] { "AddProductKey", "ConfirmRegistration", "Logon", "Logon12" }, call) >= 0)
                    Refuse(operation, Add(body, call + "Response", LicenceNs, null));
                else
                    throw new InvalidOperationException("Unknown operation " + operation.NamespaceURI + " " + call);
            } catch (Exception e) {
                status = 500;
                body.RemoveAll();
                XmlElement fault = Add(body, "soap:Fault", SoapNs, null);
                Add(fault, "faultcode", "", "soap:Client");
                Add(fault, "faultstring", "", e.Message);
            }
            Console.WriteLine(DateTime.Now.ToString("s") + " " + context.Request.Url.AbsolutePath + " " + call + " -> " + status);

            byte[] bytes = new UTF8Encoding(false).GetBytes(reply.OuterXml);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Answers a licence call with the refusal; the verification proves the answer to the client.
        /// </summary>
        static void Refuse(XmlElement operation, XmlElement response) {
            XmlElement details = null;
            foreach (XmlNode parameter in operation.ChildNodes) {
                if (parameter is XmlElement && parameter["Verificaition", LicenceNs] != null)
                    details = (XmlElement)parameter;
            }
            if (details == null)
                throw new ArgumentException("No ConnectionDetails in " + operation.LocalName);
            XmlElement identity = details["Identity", LicenceNs];
            string verification = Framework.Hasish(details["Verificaition", LicenceNs].InnerText + (identity == null ? "" : identity.InnerText));

            XmlElement result = Add(response, operation.LocalName + "Result", LicenceNs, null);
            XmlElement connection = operation.LocalName == "ConfirmRegistration" ? result : Add(result, "Connection", LicenceNs, null);
            Add(connection, "Verification", LicenceNs, verification);
            Add(connection, "ReturnCode", LicenceNs, "403");
            Add(connection, "ReturnMessage", LicenceNs, Refusal);
        }

        /// <summary>
        /// Keeps the reported exception document as a file of its own.
        /// </summary>
        static void Keep(XmlElement operation, XmlElement response) {
            XmlElement exception = FirstElement(operation);
            string file = Path.Combine(_reports, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (++_reportCount) + ".xml");
            File.WriteAllText(file, exception == null ? "" : exception.InnerXml);
        }

        static XmlElement FirstElement(XmlNode parent) {
            foreach (XmlNode node in parent.ChildNodes) {
                if (node is XmlElement)
                    return (XmlElement)node;
            }
            return null;
        }

        static XmlElement Add(XmlNode parent, string name, string ns, string text) {
            XmlElement element = parent.OwnerDocument.CreateElement(name, ns);
            if (text != null)
                element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }
    }
}
