namespace PellaLor.Enterprise {
    using System.Xml.Serialization;
    using System.Xml;
    using System.Web.Services.Protocols;
    using System.Diagnostics;
    using Microsoft.Win32;
    using System.Globalization;
    using System.IO;
    using PellaLor.Enterprise.Debug;
    using System.Collections.Specialized;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Principal;
    using System.Web.Services;
    using System;
    using System.Threading;
    using System.Text;
    using System.Security;


    #region NEW CLASSES

    /// <summary>
    /// The log level of an exception
    /// </summary>
    public enum ExceptionLogLevel
    {
        /// <summary>
        /// Levels are compared numerically. Publish drops an exception whose level is below the
        /// configured threshold, so Any (0) passes everything and Important (3) passes only
        /// Important.
        /// </summary>
        Any = 0,
        Verbose = 1,
        Medium = 2,
        Important = 3
    }

    /// <summary>
    /// The exception management class
    /// can be used to publish exceptions to the 
    /// eventlog / web / file
    /// </summary>
    public class ExceptionManager 
    {
        /// <summary>
        /// Registry location for the exception handling information
        /// </summary>
        const string SW_REGISTRY_EXCEPTION = @"Software\PellaLor\Enterprise\ExceptionHandling";

        /// <summary>
        /// Cached exception handling configuration
        /// </summary>
        private static Hashtable _configData = null;

        /// <summary>
        /// the registry configuration
        /// the configuration will be read from
        /// HKLM\Software\PellaLor\Enterprise\ExceptionHandling
        /// </summary>
        private static Hashtable ExceptionConfig{
            get { 
                // The table is loaded on first access and kept for the life of the process.
                // Registry changes made afterwards are not picked up. The lock keeps a second
                // caller from reading the table while the first is still filling it.
                lock (typeof(ExceptionManager)) {
                    if (_configData == null)
                        LoadConfiguration();
                }
                return _configData;
            }
        }

        /// <summary>
        /// loads the configuration from the registry
        /// </summary>
        private static void LoadConfiguration() {
            // Defaults are added first so every lookup below finds its key, even when the registry
            // key is missing or a value fails to convert. By default web publishing is on, event
            // log and file output are off, and all levels pass.
            _configData = new Hashtable();
            _configData.Add("enabled", true);
            _configData.Add("web", true);
            _configData.Add("eventlog", false);
            _configData.Add("file", false);
            _configData.Add("loglevel", ExceptionLogLevel.Any);
            _configData.Add("weburl", "http://wks.vendor.example/enterprise/debug/errHandler.asmx");

            try {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_EXCEPTION);
                if (key == null) 
                    return;

                string[] valueNames = key.GetValueNames();
                foreach (string valueName in valueNames) {
                    // Value names are matched case-insensitively by lowercasing. "weburl",
                    // "logfile" and any other names fall through to the default branch.
                    switch (valueName.ToLower()) {
                    case "loglevel":
                        try {
                            // This is stored as a boxed int, not as the enum. Publish's unboxing
                            // cast to ExceptionLogLevel still works because the enum's underlying
                            // type is int. Out-of-range values such as 7 are reset to 0 (Any).
                            _configData["loglevel"] = Convert.ToInt32(key.GetValue(valueName, _configData["loglevel"]));
                            if (((int)_configData["loglevel"]) < 0 || ((int)_configData["loglevel"]) > (int)ExceptionLogLevel.Important)
                                _configData["loglevel"] = 0;
                        } catch {
                            // skip missconfigured logLevel value
                        }
                        break;
                    case "enabled":
                    case "web":
                    case "eventlog":
                    case "file":
                        try {
                            // Convert.ToBoolean accepts "True"/"False" text and numbers, where
                            // nonzero means true. Other text throws and the default remains.
                            _configData[valueName.ToLower()] = Convert.ToBoolean(key.GetValue(valueName, _configData[valueName.ToLower()]));
                        } catch {
                            // skip anything that can't be converted to a boolean value
                        }
                        break;
                    default:
                        try {
                            // Anything else is kept as a string under its lowercased name. This is
                            // where "weburl" and "logfile" come from.
                            _configData[valueName.ToLower()] = key.GetValue(valueName).ToString();
                        } catch {
                            // skip missconfigured values
                        }
                        break;
                    }
                }
                key.Close();
            } catch (Exception e) {
                // Load failures go straight to the event log. The defaults already added stay in
                // effect.
                PublishMessage(e);
            }
        }

        /// <summary>
        /// convert a NameValueCollection and exception into an XML format that the errorhandler.asmx
        /// webservice will process. 
        /// </summary>
        /// <param name="additionalInfo">NameValueCollection,  optional</param>
        /// <param name="e">Exception</param>
        /// <returns>XmlDocument</returns>
        private static XmlDocument ConvertExceptionInfo(Exception e, NameValueCollection additionalInfo) {
            // The entries below are added to the caller's own collection. Reusing one collection
            // across calls repeats the keys, and NameValueCollection.Get then returns the values
            // joined by commas.
            if (additionalInfo == null)
                additionalInfo = new NameValueCollection();

            // get some information that will be usefull in the exception
            // A host with no entry assembly (a web site, an unmanaged host) names this assembly.
            string assemblyName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;

            // Each item has its own try block. A failing lookup records its error text as the
            // value instead of losing the whole report.
            try {
                additionalInfo.Add(assemblyName + ".MachineName", Environment.MachineName);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".MachineName", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".TimeStamp", DateTime.Now.ToString(CultureInfo.CurrentUICulture));
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".TimeStamp", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".FullName", Assembly.GetExecutingAssembly().FullName);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".FullName", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".AppDomainName", AppDomain.CurrentDomain.FriendlyName);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".AppDomainName", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".ThreadIdentity", Thread.CurrentPrincipal.Identity.Name);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".ThreadIdentity", "Exception: " + ex.ToString());
            }

            try {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    additionalInfo.Add(assemblyName + ".WindowsIdentity", identity.Name);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".WindowsIdentity", "Exception: " + ex.ToString());
            }

            try {
                // Reading Configuration runs its static constructor if it has not run yet. A
                // failure there is recorded here like any other.
                additionalInfo.Add(assemblyName + ".Identity", Configuration.Identity);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".Identity", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".MachineKey", Configuration.MachineKey);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".MachineKey", "Exception: " + ex.ToString());
            }

            try {
                additionalInfo.Add(assemblyName + ".ContactEmail", Configuration.Email);
            } catch (Exception ex) {
                additionalInfo.Add(assemblyName + ".ContactEmail", "Exception: " + ex.ToString());
            }

            // serialize it for transmit.  
            return SerializeToXml(e, additionalInfo);
        }

        /// <summary>
        /// serializes an excpetion and additional information to XML
        /// </summary>
        /// <param name="additionalInfo">additional information to include</param>
        /// <param name="e">the exception to serialize</param>
        /// <returns>the serialized exception information</returns>
        private static XmlDocument SerializeToXml(Exception e, NameValueCollection additionalInfo) {
            // The result is shaped as <ExceptionInformation>, containing an optional
            // <AdditionalInformationProperty>, then <Exception>, with each inner exception nested
            // inside its outer one.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ExceptionInformation");
            doc.AppendChild(root);
            XmlElement element, subElement;
            XmlText text;
            XmlAttribute attribute;

            // loop through additional info
            // this is the extra information the programmer might provide
            // to the exception report
            if (additionalInfo != null && additionalInfo.Count > 0) {
                element = doc.CreateElement("AdditionalInformationProperty");
                foreach (String key in additionalInfo) {
                    // Spaces in keys become underscores so they can serve as attribute names.
                    attribute = doc.CreateAttribute(key.Replace(" ", "_"));
                    attribute.Value = additionalInfo.Get(key);
                    element.Attributes.Append(attribute);
                }
                root.AppendChild(element);
            }

            // loop through exception
            if (e==null) {
                // A null exception still produces an empty Exception element, so the document
                // keeps the same shape.
                element = doc.CreateElement("Exception");
                root.AppendChild(element);
            } else {
                Exception ex = e;
                XmlElement previous = null;
                do { // add all exception information with inner exceptions
                    element = doc.CreateElement("Exception");
                    attribute = doc.CreateAttribute("ExceptionType");
                    attribute.Value = ex.GetType().FullName;
                    element.Attributes.Append(attribute);

                    // for each property in the exception
                    // do this
                    PropertyInfo[] properties = ex.GetType().GetProperties();
                    foreach (PropertyInfo property in properties) {
                        // Every public property is reflected. InnerException and StackTrace are
                        // left out here because they are emitted as nested elements below. A
                        // getter that throws propagates out of Publish.
                        if (property.Name != "InnerException" && property.Name != "StackTrace" && property.GetValue(ex, null) != null) {
                            // A property with this name becomes a child element only when it holds
                            // a non-empty NameValueCollection. Otherwise it is dropped.
                            if (property.Name == "AdditionalInformation") {
                                if (property.GetValue(ex, null) != null) {
                                    NameValueCollection nvc = property.GetValue(ex, null) as NameValueCollection;
                                    if (nvc != null && nvc.Count > 0) {
                                        subElement = doc.CreateElement("AdditionalInformationProperty");
                                        foreach (String key in nvc) {
                                            attribute = doc.CreateAttribute(key.Replace(" ", "_"));
                                            attribute.Value = nvc.Get(key);
                                            subElement.Attributes.Append(attribute);
                                        }
                                        element.AppendChild(subElement);
                                    }
                                }
                            } else {
                                attribute = doc.CreateAttribute(property.Name);
                                attribute.Value = property.GetValue(ex, null).ToString();
                                element.Attributes.Append(attribute);
                            }
                        }
                    }

                    if (ex.StackTrace != null) {
                        subElement = doc.CreateElement("StackTrace");
                        text = doc.CreateTextNode(ex.StackTrace.ToString(CultureInfo.CurrentUICulture));
                        subElement.AppendChild(text);
                        element.AppendChild(subElement);
                    }

                    // Each inner exception is appended to the previous element rather than to the
                    // root, so element depth mirrors the exception chain.
                    if (previous == null)
                        root.AppendChild(element);
                    else
                        previous.AppendChild(element);

                    previous = element;
                    ex = ex.InnerException;
                } while (ex != null);
            }

            // return xml document
            return doc;
        }

        /// <summary>
        /// publish an exception to either the log file / event log / web
        /// based on what is in the configuration
        /// </summary>
        /// <param name="e">the exception in question</param>
        public static void Publish(Exception e) {
            Publish(e,ExceptionLogLevel.Verbose);
        }

        /// <summary>
        /// publish an exception to the log
        /// </summary>
        /// <param name="e">the exception in question</param>
        /// <param name="logLevel">the loglevel of this exception</param>
        public static void Publish(Exception e, ExceptionLogLevel logLevel) {
            Publish(e, logLevel, null);
        }

        /// <summary>
        /// publish an exception to either the log file / event log / web
        /// based on what is in the configuration
        /// </summary>
        /// <param name="additionalInfo">name/value pair of additional info to be logged with the exception</param>
        /// <param name="e">the exception in question</param>
        public static void Publish(Exception e, NameValueCollection additionalInfo) {
            Publish(e, ExceptionLogLevel.Verbose, additionalInfo);
        }

        /// <summary>
        /// publish an exception to the log
        /// </summary>
        /// <param name="e">the exception in question</param>
        /// <param name="logLevel">the loglevel of this exception</param>
        /// <param name="additionalInfo">name/value pair of additional info to be logged with the exception</param>
        public static void Publish(Exception e, ExceptionLogLevel logLevel, NameValueCollection additionalInfo) {
            // When publishing is disabled, no XML is built. This is also the first point at which
            // the registry configuration is loaded.
            if (!((bool)ExceptionConfig["enabled"]))
                return ;

            // check the loglevel
            ExceptionLogLevel ll = ExceptionLogLevel.Any;
            try {
                // If the stored level cannot be cast, the threshold stays Any.
                ll = (ExceptionLogLevel)ExceptionConfig["loglevel"];
            } catch {
            }

            // compare with the level of the exception
            if (ll > logLevel)
                return ;

            // expand the exception
            XmlDocument expandedException = ConvertExceptionInfo(e, additionalInfo);

            // log
            bool eventLog = false;
            // Each destination has its own try block, so a failure in one does not stop the
            // others. PublishToWeb reports its own send failures to the event log.
            try {
                if ((bool)ExceptionConfig["web"])
                    PublishToWeb(expandedException);
            } catch {
                eventLog = true;
            }

            try {
                if ((bool)ExceptionConfig["eventlog"] || eventLog)
                    PublishToEventLog(expandedException.OuterXml, EventLogEntryType.Error, 0, 0);
            } catch {
            }

            try {
                if ((bool)ExceptionConfig["file"])
                    PublishToFile(expandedException.OuterXml);
            } catch {
            }
        }
        
        /// <summary>
        /// Publish a message to the eventlog
        /// </summary>
        /// <param name="message">The message contents</param>
        public static void PublishMessage(string message) {
            PublishToEventLog(message, EventLogEntryType.Information, 0, 0);
        }

        /// <summary>
        /// Publish a message to the eventlog
        /// </summary>
        /// <param name="entryType">Eventlog entry type</param>
        /// <param name="message">The message contents</param>
        public static void PublishMessage(string message, EventLogEntryType entryType) {
            PublishToEventLog(message, entryType, 0, 0);
        }


        /// <summary>
        /// Publish the exception to the eventlog
        /// </summary>
        /// <param name="e">the exception in question</param>
        public static void PublishMessage(Exception e) {
            // e.ToString includes inner exceptions and stack traces. A null e throws here.
            PublishToEventLog(e.ToString(), EventLogEntryType.Error, 0, 0);
        }

        /// <summary>
        /// publish the exception to the web service
        /// </summary>
        /// <param name="expandedException">The expanded exception</param>
        private static void PublishToWeb(XmlDocument expandedException) {
            string url = "";
            try {
                // publish to debug server
                using (ErrHandler eh = new ErrHandler()) {
                    // The configured URL replaces the proxy default. It is captured before the
                    // call so the failure message names the endpoint that was tried.
                    if (ExceptionConfig.ContainsKey("weburl")) {
                        eh.Url = ExceptionConfig["weburl"].ToString();
                    }
                    url = eh.Url;
                    eh.PublishException(expandedException);
                }
            } catch (Exception fe) {
                // The failure goes to the event log rather than back through Publish, which would
                // try the web service again.
                PublishMessage(new Exception("Failed to send error message to:" + url, fe));
            }
        }

        /// <summary>
        /// publish the exception to the eventlog
        /// </summary>
        /// <param name="message">Message to publish</param>
        /// <param name="entryType">Type of event log entry</param>
        /// <param name="eventId">The event id</param>
        /// <param name="category">The category</param>
        private static void PublishToEventLog(string message, EventLogEntryType entryType, short eventId, short category) {
            // register source
            try {
                // Checking for or creating an event source needs rights the process may lack. Such
                // failures are swallowed, and the write below is still attempted.
                if (!EventLog.SourceExists("PellaLor")) {
                    EventLog.CreateEventSource("PellaLor", "Application");
                    
                    try {
                        RegistryKey sourceKey;
                        sourceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\Application\PellaLor", true);

                        if (sourceKey != null) {
                            // This registers the message file for the source as RalroDex.dll, in
                            // the directory of the assembly that called this method.
                            sourceKey.SetValue("EventMessageFile", Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "RalroDex.dll"));
                            sourceKey.Close();
                        }
                    } catch {

                    }
                }
            } catch {

            }

            // publish to the eventlog
            try {
                // Write failures are ignored, for example a message too long for one entry. No
                // further fallback exists.
                EventLog.WriteEntry("PellaLor", message, entryType, eventId, category);
            } catch {
            }
        }

        /// <summary>
        /// On a static method, Synchronized locks the type object, which is the same lock taken
        /// below. File writes from all threads in the process are therefore serialized.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private static void PublishToFile(string logmessage) {
            try {

                string filePath = "";

                if (ExceptionConfig.ContainsKey("logfile")) {
                    filePath = ExceptionConfig["logfile"].ToString();
                }
                // An empty or blank "logfile" setting falls back to PellaLor.log beside the
                // calling assembly.
                if (filePath.Trim() == "") {
                    filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "PellaLor.log");
                }
                lock (typeof(ExceptionManager)) {
                    // The file is opened in append mode with the system's default ANSI code page.
                    // Each message is written as is, with no newline added.
                    using (StreamWriter logFile = new StreamWriter(filePath, true, Encoding.Default))
                        logFile.Write(logmessage);
                }
            } catch (Exception e) {
                PublishToEventLog("Failed to write log file.\n" + e.ToString(), EventLogEntryType.FailureAudit, 0, 0);
            }
        }
    }
    #endregion
}
