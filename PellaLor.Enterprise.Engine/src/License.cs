/*
 * Runs the client side of product licensing through one shared License instance. Creating the
 * instance registers a relay URL scheme and enables two timers: one triggers a sign-in every three
 * hours, the other a statistics upload every six hours, and each is handed to a fire-and-forget
 * helper. Every server exchange builds installation details and calls the SOAP service at the
 * configured license server. It then checks the reply code and a verification hash, and on failure
 * retries once through the relay scheme. A good sign-in replaces the in-memory and stored product
 * keys, then compares licensed mailbox counts with enabled users; after repeated shortfalls it
 * switches filtering or antivirus off for the excess mailboxes. Current or Start creates the
 * instance that the static helpers need, and Stop disposes it.
 */
namespace PellaLor.Enterprise {
    using PellaLor.Enterprise;
    using PellaLor.Enterprise.Diagnostics;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Derives from MarshalByRefObject, so code in another application domain can call it through a
    /// remoting proxy. InitializeLifetimeService below decides how long such a proxy stays valid.
    /// </summary>
    public class License : MarshalByRefObject, IDisposable {
        /// <summary>
        /// The single shared instance behind every static member and both timer handlers. Current,
        /// Start or a timer callback creates it on demand, and Stop sets it back to null.
        /// </summary>
        private static License Instance;

        /// <summary>
        /// Held for the whole of SignIn and for every read of ProductKeys. A reader therefore waits
        /// until a running sign-in has finished replacing the key collection.
        /// </summary>
        private object _syncObject = new object();

        /// <summary>
        /// Outcome of the latest sign-in attempt. SignIn compares the value seen on entry with the
        /// value on exit to announce recovery from an earlier failure.
        /// </summary>
        private RemoteConnectionState _remoteConnState = RemoteConnectionState.OK;

        private enum RemoteConnectionState : byte {
            /// <remarks/>
            OK = 0,

            /// <remarks/>
            FAILED = 1,
        }

        /// <summary>
        /// Keys parsed from the last good SignIn or AddProductKey reply. Both methods clear it and
        /// refill it from the reply's full key list, and ValidateProductKeys reads it.
        /// </summary>
        private ProductKeyCollection mProductKeys = new ProductKeyCollection();

        /// <summary>
        /// Collects 'code: message' strings from rejected or unverified replies. SignIn,
        /// AddProductKey, UpdateModules and UpdateStatistics each clear it after an exchange that
        /// succeeds.
        /// </summary>
        private System.Collections.ArrayList mCommunicationErrors = new System.Collections.ArrayList();

        bool IsDisposed = false;
        System.Timers.Timer Timer_SignIn = new System.Timers.Timer();
        System.Timers.Timer Timer_Statistics = new System.Timers.Timer();
        /// <summary>
        /// Increased in SignIn when the server call throws. Once it exceeds 50, SignIn stops the
        /// service instead of retrying. SignIn resets it to 0 after each attempt that does not
        /// return.
        /// </summary>
        private int connectionFailures = 0;
        /// <summary>
        /// Delegate for UpdateModules. It is created in StartInternal and handed to the
        /// fire-and-forget helper, and its result is not read.
        /// </summary>
        private PellaLor.Enterprise.License.CommonAsync AsyncUpdateProducts;

        /// <summary>
        /// Counts validations in a row that found more enabled users than licences. It is loaded
        /// from and saved to the licenseErrors setting, so it survives restarts, and it goes back
        /// to 0 once it passes 10.
        /// </summary>
        private int _licenseErrors = 0;

        /// <summary>
        /// Adds a ProductKey to the current Product Key collection through the running license instance
        /// and returns the result information string. If licensing is not started, it returns 'Internal Error'
        /// </summary>
        /// <param name="newProductKey">
        /// ProductKey to be added
        /// </param>
        /// <param name="productKeyType">
        /// For example, PRODUCTKEY_TYPE.adMailboxKey.
        /// </param>
        /// <returns>
        /// </returns>
        public static string AddNewProductKey(string newProductKey, PRODUCTKEY_TYPE productKeyType) {
            if (Instance != null) {
                {
                    // The instance method reports every outcome as text, success or failure. Only
                    // the exact string 'Product key added' means the key was accepted, so callers
                    // must compare the returned text.
                    return Instance.AddProductKey(newProductKey, productKeyType);
                }
            }
            return "Internal Error";
        }

        /// <summary>
        /// If set before the first instance is built, the constructor returns at once. The timers
        /// then stay disabled with no handlers attached, and the relay scheme is not registered.
        /// </summary>
        internal static bool IsTest {
            get {
                return _isTest;
            }
            set {
                _isTest = value;
            }
        }

        private static bool _isTest = false;

        /// <summary>
        /// Creates the instance on first read. The constructor already enables both timers, so
        /// reading Current starts the periodic sign-in and statistics cycles, but not the immediate
        /// calls that Start queues.
        /// </summary>
        public static License Current {
            get {
                if (Instance == null) {
                    lock (typeof(License)) {
                        Instance = new License();
                    }
                }
                return Instance;
            }
        }

        /// <summary>
        /// Unlike Current, also runs StartInternal. That queues a module report and a sign-in right
        /// away instead of waiting for the first sign-in tick three hours later.
        /// </summary>
        public static void Start() {
            if (Instance == null) {
                lock (typeof(License)) {
                    Instance = new License();
                }
            }
            Instance.StartInternal();
        }

        private void StartInternal() {
            // Intervals are in milliseconds: 1e3*60*60*3 = 10,800,000 ms for sign-in and
            // 1e3*60*60*6 = 21,600,000 ms for statistics, the same values the constructor sets.
            Timer_SignIn.Interval = 1e3 * 60 * 60 * 3; // 3 hours 
            Timer_Statistics.Interval = 1e3 * 60 * 60 * 6; // 6 hours
            Timer_SignIn.Enabled = true;
            Timer_Statistics.Enabled = true;
            // UpdateModules is queued first and SignIn second, each through the fire-and-forget
            // helper. Only SignIn takes _syncObject, so the two are not ordered against each other
            // by this class.
            AsyncUpdateProducts = new CommonAsync(UpdateModules);
            PellaLor.Enterprise.Tools.AsyncHelper.FireAndForget(AsyncUpdateProducts);
            CommonAsync AsyncSignIn = new CommonAsync(SignIn);
            PellaLor.Enterprise.Tools.AsyncHelper.FireAndForget(AsyncSignIn);
        }

        /// <summary>
        /// Disposing only disables the timers. Clearing Instance is what makes the static helpers
        /// behave as if licensing is off: GetProductKeys returns null, AddNewProductKey returns
        /// 'Internal Error', and the partner helpers throw.
        /// </summary>
        public static void Stop() {
            if (Instance != null) {
                lock (typeof(License)) {
                    Instance.Dispose();
                    Instance = null;
                }
            }
        }

        /// <summary>
        /// Returns the live collection held by the instance, not a copy. The read waits on
        /// _syncObject while a sign-in is running.
        /// </summary>
        public static ProductKeyCollection GetProductKeys() {
            if (Instance != null) {
                {
                    return Instance.ProductKeys;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws InvalidProgramException when no instance exists. Otherwise the consultant name
        /// and email are written to the Partner configuration section through SetPartnerInfo.
        /// </summary>
        public static void AssignPartnerInfo(string resellerEmail, string consultantName, string consultantEmail) {
            if (Instance != null) {
                Instance.SetPartnerInfo(resellerEmail, consultantEmail, consultantName);
            } else {
                throw new System.InvalidProgramException("Failed to connect to licensing");
            }
        }

        /// <summary>
        /// Throws the same InvalidProgramException as AssignPartnerInfo when no instance exists.
        /// </summary>
        public static void UnAssignPartnerInfo() {
            if (Instance != null) {
                Instance.RemovePartnerInfo();
            } else {
                throw new System.InvalidProgramException("Failed to connect to licensing");
            }
        }

        // creates and instance of the object

        internal License() {
            // In test mode construction ends here, so no elapsed handlers are attached, intervals
            // are not set and the timers stay disabled.
            if (_isTest) {
                return;
            }

            // AutoReset true makes each timer fire again at every interval rather than only once.
            this.Timer_SignIn.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_SignIn_Elapsed);
            this.Timer_SignIn.AutoReset = true;
            this.Timer_Statistics.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Statistics_Elapsed);
            this.Timer_Statistics.AutoReset = true;

            // This is a process-wide setting: HTTP requests stop using the Expect: 100-continue
            // handshake and send their bodies without first waiting for a 100 response.
            System.Net.ServicePointManager.Expect100Continue = false;
            // Registers the 'sfproxy:' scheme, so WebRequest.Create for any URL starting with it
            // goes to SOAPRelayProxyCreator, built with the proxy license server address. The
            // retry code rewrites 'http:' to 'sfproxy:' so that a second attempt goes through this
            // creator.
            System.Net.WebRequest.RegisterPrefix("sfproxy:", new PellaLor.Enterprise.Web.SOAP.SOAPRelayProxyCreator(Configuration.ProxyLicenseServer));

            // Enabling the timers here starts both cycles as soon as any instance exists. Without
            // Start, the first sign-in comes three hours later and the first statistics upload six
            // hours later.
            Timer_SignIn.Interval = 1e3*60*60*3; // 3 hours 
            Timer_Statistics.Interval = 1e3*60*60*6; // 6 hours
            Timer_SignIn.Enabled = true;
            Timer_Statistics.Enabled = true;
        }

        /// <summary>
        /// A null lease means remoting keeps this object alive for as long as its application
        /// domain runs, so remote proxies to it do not time out.
        /// </summary>
        public override object InitializeLifetimeService() {
            // This prevents that the System will use automatic life time service.
            return null;
        }

        /// <summary>
        /// The lock makes this read wait while SignIn holds _syncObject to rebuild the key
        /// collection.
        /// </summary>
        private ProductKeyCollection ProductKeys {
            get {
                lock (_syncObject) {
                    return mProductKeys;
                }
            }
        }

        /// <summary>
        /// Called from SignIn after the keys are refreshed. It sums MailboxCount over the active
        /// keys of each type and compares the sums with enabled user counts from the user
        /// directory. It warns on any shortfall, and once the stored counter passes 10 it disables
        /// the excess users. Every exception is logged and swallowed, so a failure here never fails
        /// the sign-in.
        /// </summary>
        private void ValidateProductKeys() {
            try {
                bool changed = false;
                {
                    // The counter is re-read from settings on every call, replacing the in-memory
                    // value. An empty or missing setting keeps the field as it is, and a
                    // non-numeric one throws into the catch below.
                    string licensErrorsString = IDataManager.Current.GetSEMSetting("licenseErrors");
                    if ((licensErrorsString != null) && (licensErrorsString.Length > 0)) {
                        _licenseErrors = System.Convert.ToInt32(licensErrorsString);
                    }
                }
                {
                    // Only active keys count. Mailbox-type keys feed one total and antivirus-type
                    // keys the other, and keys of any other type add to neither.
                    ProductKey[] mailboxKeys = mProductKeys.ActiveKeys();
                    long enterMailboxCount = 0;
                    long virusfighterMailboxCount = 0;
                    foreach (ProductKey key in mailboxKeys) {
                        if (key.Type == PRODUCTKEY_TYPE.adMailboxKey) {
                            enterMailboxCount += key.MailboxCount;
                        } else if (key.Type == PRODUCTKEY_TYPE.adVIRUSfighterKey) {
                            virusfighterMailboxCount += key.MailboxCount;
                        }
                    }
                    {
                        long enabledFilterUsers = EngineBase.Current.UserDirectory.FilterEnabledUsers;
                        long enabledAntivirusUsers = EngineBase.Current.UserDirectory.AntivirusEnabledUsers;
                        {
                            // One counter serves both checks. It grows when the mailbox count is
                            // short, or the antivirus count is short while antivirus is installed,
                            // and drops to 0 only when neither is short.
                            if ((enabledFilterUsers > enterMailboxCount) || ((enabledAntivirusUsers > virusfighterMailboxCount) && Configuration.VIRUSfighterInstalled)) {
                                _licenseErrors++;
                            } else {
                                _licenseErrors = 0;
                            }
                            {
                                if (enabledFilterUsers > enterMailboxCount) {
                                    ExceptionManager.PublishMessage("You have " + enabledFilterUsers + " PellaLor enabled mailboxes, but only " + enterMailboxCount + " mailbox licences.", EventLogEntryType.Warning);
                                    NotificationManager.PublishMessage("You have " + enabledFilterUsers + " PellaLor enabled mailboxes, but only " + enterMailboxCount + " mailbox licences.");
                                    if (_licenseErrors > 10) {
                                        // Example: 120 filter-enabled users and 100 licensed
                                        // mailboxes give 20 to disable, so the first 20 selected
                                        // rows get FilterEnabled=false. If fewer rows match, the
                                        // loop stops at the last row.
                                        long enabledToDisable = enabledFilterUsers - enterMailboxCount;
                                        PellaLor.Enterprise.Administration.Administration spamadmin = new PellaLor.Enterprise.Administration.Administration();
                                        var user_list = spamadmin.GetUserList();
                                        // In hosted mode, rows whose UserGroupID is -1 are left
                                        // out of the selection, so they are never switched off
                                        // here. Which users lose filtering depends only on the
                                        // order in which Select returns the rows.
                                        System.Data.DataRow[] rows = user_list.User.Select(Configuration.IsHosted ? "FilterEnabled=true AND UserGroupID<>-1" : "FilterEnabled=true");
                                        for (int i = 0; i != enabledToDisable; ++i) {
                                            if (i >= rows.Length) {
                                                break;
                                            }
                                            rows[i]["FilterEnabled"] = false;
                                            changed = true;
                                        }
                                        // The whole user list, including the changed flags, is
                                        // written back in one call.
                                        spamadmin.SetUserList(user_list);
                                        ExceptionManager.PublishMessage("Due to missing licenses SEM has disabled PellaLor filtering on " + enabledToDisable + " mailboxes", System.Diagnostics.EventLogEntryType.Error);
                                        PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.AT_LICENSE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.ST_WARNING, "Due to missing licenses SEM has disabled PellaLor filtering on " + enabledToDisable + " mailboxes");
                                        PellaLor.Enterprise.Diagnostics.NotificationManager.PublishMessage("Due to missing licenses SEM has disabled PellaLor filtering on " + enabledToDisable + " mailboxes");
                                    }
                                }
                                // Repeats the steps above for antivirus keys and the
                                // AntivirusEnabled flag, but only when antivirus is installed.
                                // Both blocks can disable users in the same call if both totals
                                // are short.
                                if (Configuration.VIRUSfighterInstalled) {
                                    if (enabledAntivirusUsers > virusfighterMailboxCount) {
                                        ExceptionManager.PublishMessage("You have " + enabledAntivirusUsers + " VIRUSfighter enabled mailboxes, but only " + virusfighterMailboxCount + " mailbox licences.", EventLogEntryType.Warning);
                                        NotificationManager.PublishMessage("You have " + enabledAntivirusUsers + " VIRUSfighter enabled mailboxes, but only " + virusfighterMailboxCount + " mailbox licences.");
                                        if (_licenseErrors > 10) {
                                            long enabledToDisable = enabledAntivirusUsers - virusfighterMailboxCount;
                                            PellaLor.Enterprise.Administration.Administration spamadmin = new PellaLor.Enterprise.Administration.Administration();
                                            var user_list = spamadmin.GetUserList();
                                            System.Data.DataRow[] rows = user_list.User.Select(Configuration.IsHosted ? "AntivirusEnabled=true AND UserGroupID<>-1" : "AntivirusEnabled=true");
                                            for (int i = 0; i != enabledToDisable; ++i) {
                                                if (i >= rows.Length) {
                                                    break;
                                                }
                                                rows[i]["AntivirusEnabled"] = false;
                                                changed = true;
                                            }
                                            spamadmin.SetUserList(user_list);
                                            ExceptionManager.PublishMessage("Due to missing licenses SEM has disabled VIRUSfighter filtering on " + enabledToDisable + " mailboxes", System.Diagnostics.EventLogEntryType.Error);
                                            PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.AT_LICENSE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.ST_WARNING, "Due to missing licenses SEM has disabled VIRUSfighter filtering on " + enabledToDisable + " mailboxes");
                                            PellaLor.Enterprise.Diagnostics.NotificationManager.PublishMessage("Due to missing licenses SEM has disabled VIRUSfighter filtering on " + enabledToDisable + " mailboxes");
                                        }
                                    }
                                }
                                // After a disabling round the counter restarts at 0. Another
                                // eleven shortfalls in a row are then needed before the next
                                // round.
                                if (_licenseErrors > 10) {
                                    _licenseErrors = 0;
                                }
                                // The toolbar is rebuilt only when at least one user flag was
                                // actually changed.
                                if (changed) {
                                    EngineBase.Current.MailServer.PrepareToolbar();
                                }
                                // The counter is saved last, so an exception earlier in the method
                                // leaves the stored value unchanged.
                                IDataManager.Current.SetSEMSetting("licenseErrors", Convert.ToString(_licenseErrors));
                            }
                        }
                    }
                }
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.NORMAL_ERROR);
            }
        }

        /// <summary>
        /// Gathers the identity, contact and installed-component details that each server call
        /// sends. On any exception it logs the error and returns null. SignIn treats null as fatal,
        /// while the other callers pass it on unchanged.
        /// </summary>
        private static PellaLor.Enterprise.Web.SEMConnect.InstallationInfo GetInstallationInfo() {
            PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = new PellaLor.Enterprise.Web.SEMConnect.InstallationInfo();
            try {
                //  Basic contact info
                info.Identity = Configuration.Identity;
                info.MachineKey = Configuration.MachineKey;
                info.ContactEmail = Configuration.Email;
                info.ContactCompany = Configuration.Company;
                info.ContactName = Configuration.Contact;
                // SEM details
                info.Clients = (EngineBase.Current) != null ? (EngineBase.Current.UserDirectory != null ? EngineBase.Current.UserDirectory.FilterEnabledUsers : -2) : -1;
                // VIRUSfighter details
                info.AntivirusInstalled = Configuration.VIRUSfighterInstalled;
                info.AntivirusClients = (EngineBase.Current) != null ? (EngineBase.Current.UserDirectory != null ? EngineBase.Current.UserDirectory.AntivirusEnabledUsers : -2) : -1;
                // OWA plugin details
                info.OWAPluginInstalled = Configuration.OWAPluginInstalled;
                info.OWAPluginVersion = Configuration.OWAVersion;
                // A fresh GUID makes Verification different on every call. Callers accept a reply
                // only if its Verification equals Hasish of this value followed by Identity.
                info.Verification = PellaLor.Enterprise.Tools.Security.Cryptography.Hasish(info.Identity + System.Guid.NewGuid().ToString("D"));
                info.Is64Bit = Configuration.Is64Bit;
                info.FrameworkVersion = Configuration.FrameworkVersion;
                info.IsHosted = Configuration.IsHosted;
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, PellaLor.Enterprise.Diagnostics.EXCEPTION_LOG_LEVEL.NORMAL_ERROR);
                info = null;
            }
            return info;
        }

        /// <summary>
        /// Asks the license server which updates exist for one product type. It never returns null:
        /// any failure, including both attempts failing, yields an empty array.
        /// </summary>
        internal PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[] GetUpdateInfo(int languageLCID, PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum productType) {
            PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[] list = null;
            try {
                string prodVersion = null;

                // The two core types share the core version, the main product and the toolbar
                // share one version, and both OWA types share the OWA version. Any other type
                // leaves the version empty.
                switch (productType) {
                        // Core module
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SEMCORE:
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.VFCORE:
                        prodVersion = Configuration.CoreVersion;
                        break;

                        // SEM module and Toolbar
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SEM:
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.QUICKTOOLBAR:
                        prodVersion = Configuration.SEMVersion;
                        break;

                        // OWA modules and multi version
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.OWA2000:
                    case PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.OWAxx:
                        prodVersion = Configuration.OWAVersion;
                        break;
                }
                // An empty or missing version is sent as '0000'.
                if ((prodVersion == null) || (prodVersion.Length == 0)) {
                    prodVersion = "0000";
                }

                // Request new updates from license server
                PellaLor.Enterprise.Web.SEMConnect.UpdateRequestInfo requestInfo = new PellaLor.Enterprise.Web.SEMConnect.UpdateRequestInfo();
                requestInfo.FrameworkVersion = Configuration.FrameworkVersion;
                requestInfo.ProductType = productType;
                requestInfo.ProductVersion = prodVersion;
                requestInfo.UserLanguageLCID = languageLCID;
                requestInfo.Installation = GetInstallationInfo();
                using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                    server.Url = Configuration.LicenseServer;

                    System.Net.WebProxy proxy = Configuration.GetProxy();
                    if (proxy != null) {
                        server.Proxy = proxy;
                    }

                    // Makes two attempts: the first on the configured URL, the second with 'http:'
                    // replaced by the 'sfproxy:' scheme. A URL without 'http:' is retried
                    // unchanged. The reply is returned without any check of a result code or
                    // verification value.
                    for (int i = 0; i < 2; i++) {
                        try {
                            list = server.GetUpdateInfo(requestInfo);
                            break;
                        } catch (System.Exception ex) {
                            list = null;
                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.NORMAL_ERROR);
                            if (i + 1 != 2) {
                                server.Url = server.Url.Replace("http:", "sfproxy:");
                            }
                        }
                    }
                }
            } catch (System.Exception ex) {
                list = null;
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.NORMAL_ERROR);
            }

            if (list != null) {
                return list;
            }
            return new PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[0];
        }

        /// <summary>
        /// call for retrieving the ID relative to a ClientSIM from the SOAP server
        /// </summary>
        /// <param name="clientSID">
        /// SID of client being registered
        /// </param>
        /// <param name="secretPwd">
        /// unknown description
        /// </param>
        /// <returns>User ID to use for license activation with all server calls</returns>
        public int CreateToolbarAccountID(string clientSID, string secretPwd, PellaLor.Enterprise.MailServer.ToolbarTypeEnum toolbarType) {
            // Registers a toolbar user with the server and returns the ID it assigns, or -1 when
            // both attempts fail or setup throws. The public key arrives as two hex strings,
            // modulus first and exponent second. The client SID and the installation identity are
            // each encrypted with that key before sending. Exceptions inside the retry loop are
            // not logged.
            try {
                using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                    server.Url = Configuration.LicenseServer;

                    System.Net.WebProxy proxy = Configuration.GetProxy();
                    if (proxy != null) {
                        server.Proxy = proxy;
                    }

                    for (int i = 0; i < 2; i++) {
                        try {
                            // Installation info and the public key are fetched again on each
                            // attempt, so the second attempt encrypts with a key obtained through
                            // the relay URL.
                            PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = GetInstallationInfo();
                            string[] publicKey = server.GetPublicKey();
                            byte[] modulus = PellaLor.Enterprise.Tools.CommonFunc.ConvertHexStringToBytes(publicKey[0]);
                            byte[] exponent = PellaLor.Enterprise.Tools.CommonFunc.ConvertHexStringToBytes(publicKey[1]);

                            string encryptedSid = PellaLor.Enterprise.Tools.Security.Cryptography.AsymmetricEncryptString(clientSID, modulus, exponent);
                            string encryptedPard = PellaLor.Enterprise.Tools.Security.Cryptography.AsymmetricEncryptString(Configuration.Identity, modulus, exponent);
                            return server.CreateToolbarUser(encryptedSid, encryptedPard, (System.Byte)toolbarType, info);
                        } catch (System.Exception) {
                            if (i + 1 != 2) {
                                server.Url = server.Url.Replace("http:", "sfproxy:");
                            }
                        }
                    }
                }
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex);
            }

            return -1;
        }

        /// <summary>
        /// Signs in at the license server and stores the Product Keys or licenses received
        /// </summary>
        /// <returns></returns>
        public bool SignIn() {
            bool bResult = true;
            // Captured before waiting on the lock, so the finally block can announce recovery when
            // an earlier call left the state FAILED and this call ends OK.
            RemoteConnectionState prevConnState = _remoteConnState;
            // The whole sign-in runs under _syncObject. Two SignIn calls therefore run one after
            // the other, and ProductKeys readers wait until the keys are replaced.
            lock (_syncObject) {
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Login initialized");
                try {
                    // Connect to SOAP WebService on remotem server
                    using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                        server.Url = Configuration.LicenseServer;

                        System.Net.WebProxy proxy = Configuration.GetProxy();
                        if (proxy != null) {
                            server.Proxy = proxy;
                        }

                        {
                            PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = GetInstallationInfo();
                            PellaLor.Enterprise.Web.SEMConnect.SignInResultInfo result = null;
                            // Missing installation info is thrown into the outer catch, which logs
                            // it and makes the method return false.
                            if (info == null) {
                                throw new Exception("Could not retrieve Installation information");
                            }
                            {
                                int i = 0;
                                bool calledServerSuccessfully = false;
                                // Runs at most two attempts, the second through the 'sfproxy:'
                                // scheme. Each attempt ends in success, in a retry, or in a
                                // return: blocked installation, stop request, failure limit, or a
                                // second failure.
                                while ((i != 2) && (calledServerSuccessfully == false)) {
                                    try {
                                        bResult = true;
                                        result = server.SignIn(info);
                                    } catch (System.Exception ex) {
                                        bResult = false;
                                        calledServerSuccessfully = false;
                                        // A server fault whose message is
                                        // 'sem_installation_blocked', in any letter case, marks
                                        // the installation blocked in configuration. The call then
                                        // returns false at once with no retry.
                                        if (ex.Message.ToLower() == "sem_installation_blocked") {
                                            Diagnostics.ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_WARNING, "Installation has been blocked - contact PellaLor support for further information");
                                            Configuration.InstallationBlocked = true;
                                            Diagnostics.ExceptionManager.PublishMessage("PellaLor installation has been blocked - contact PellaLor support for further information", EventLogEntryType.Error);
                                            NotificationManager.PublishMessage("PellaLor installation has been blocked - contact PellaLor support for further information");
                                            return(bResult);
                                        }
                                        Diagnostics.ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                                        // When the counter passes 50, the service is stopped
                                        // instead of retrying. If stopping through the service
                                        // controller throws, the engine is stopped directly. In
                                        // both cases the method returns without touching the
                                        // product keys.
                                        if (++connectionFailures > 50) {
                                            Diagnostics.ExceptionManager.PublishMessage("PellaLor failed to connect to the license server more than 50 times and will now shut down.\nIf the problem persists please contact PellaLor support.\nhttp://www.vendor.example", EventLogEntryType.Error);
                                            calledServerSuccessfully = true; // overide retry below.
                                        }
                                        if (calledServerSuccessfully) {
                                            // stop the service.

                                            try {
                                                using (var sc = new System.ServiceProcess.ServiceController("PellaLor")) {
                                                    if (sc != null) {
                                                        sc.Stop();
                                                    }
                                                }
                                            } catch (System.Exception) {
                                                bResult = false;
                                                EngineBase.Current.Stop();
                                            }

                                            return(bResult);
                                        }
                                    }

                                    // Reached after every attempt that did not return from the
                                    // catch block, whether the call succeeded or threw.
                                    connectionFailures = 0;
                                    // A false bResult here means the call threw, so result is not
                                    // read. Any reply code other than 200 is published as an
                                    // HttpException with status 404 and added to
                                    // mCommunicationErrors.
                                    if (bResult && (result.Results.Code != 200)) {
                                        bResult = false;
                                        System.Exception exc = new System.Web.HttpException(404, result.Results.Code + ": " + result.Results.Message);
                                        Diagnostics.ExceptionManager.Publish(exc, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                                        NotificationManager.PublishMessage(exc.Message);
                                        mCommunicationErrors.Add(result.Results.Code + ": " + result.Results.Message);

                                        // request to stop the services
                                        if (result.Results.Code == -235) {
                                            // service stopping
                                            try {
                                                // Reply code -235 requests shutdown. The message is
                                                // logged and the service is stopped, falling back to
                                                // stopping the engine if the controller throws, and
                                                // no retry follows.
                                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_ERROR, STATUS_TYPE.ST_PENDING, result.Results.Message);

                                                using (var sc = new System.ServiceProcess.ServiceController("PellaLor")) {
                                                    if (sc != null) {
                                                        sc.Stop();
                                                    }
                                                }
                                            } catch (System.Exception) {
                                                bResult = false;
                                                EngineBase.Current.Stop();
                                            }

                                            return bResult;
                                        }
                                    } else if (bResult
                                                && (result.Results.Verification != Tools.Security.Cryptography.Hasish(info.Verification + Configuration.Identity))) {
                                        // A reply with code 200 is still rejected when its
                                        // Verification does not equal Hasish of the sent
                                        // Verification followed by Identity. It is recorded as
                                        // '-1024: Verification failed'.
                                        bResult = false;
                                        System.SystemException exc = new System.SystemException("Server communication verification failed");
                                        Diagnostics.ExceptionManager.Publish(exc, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                                        NotificationManager.PublishMessage(exc.Message);
                                        mCommunicationErrors.Add("-1024: Verification failed");
                                    }

                                    if (!bResult) {
                                        // Any failed attempt sets the state to FAILED, even if the
                                        // retry then succeeds and sets it back to OK.
                                        _remoteConnState = RemoteConnectionState.FAILED;
                                        // After the first failure the URL switches to 'sfproxy:'
                                        // and the loop runs again. After the second failure the
                                        // method returns false and the previous product keys stay
                                        // in place.
                                        if (++i != 2) {
                                            server.Url = server.Url.Replace("http:", "sfproxy:");
                                            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Failed to SignIn - trying alternative proxy url");
                                        } else {
                                            return(bResult);
                                        }
                                    } else {
                                        _remoteConnState = RemoteConnectionState.OK;
                                        // Setting i to 2 ends the loop after a good reply.
                                        i = 2;
                                    }
                                }
                                mCommunicationErrors.Clear();

                                // Store the ProductKeys received from the SOAP-server
                                mProductKeys.Clear();
                                {
                                    // The stored licensing section is cleared and rewritten from
                                    // the reply, with each key's text as the name and its data as
                                    // the value. The stored copy thus mirrors the keys just parsed
                                    // into mProductKeys.
                                    Configuration.ConfigurationSection section = Configuration.GetSection("Software\\PellaLor\\Enterprise\\Licensing", false, false);
                                    try {
                                        section.Clear();
                                        foreach (PellaLor.Enterprise.Web.SEMConnect.ProductKeyInfo info2 in result.ProductKeys) {
                                            mProductKeys.Add(ProductKey.Parse(info2.ProductKey, info2.ProductKeyData));
                                            section.SetString(info2.ProductKey, info2.ProductKeyData);
                                        }
                                        section.AcceptChanges();
                                    } finally {
                                        if (section != null) {
                                            ((IDisposable)(section)).Dispose();
                                        }
                                    }
                                }

                                // Validation runs only after the keys are replaced, so user counts
                                // are checked against the latest key list from the server.
                                ValidateProductKeys();

                                // Partner details are written only when the reply carries a
                                // partner ID. CustomerId below is set whenever a partner object
                                // exists, even if its ID is null.
                                if ((result.Partner != null) && (result.Partner.PartnerID != null)) {
                                    Configuration.ConfigurationSection section = Configuration.GetSection("Software\\PellaLor\\Installation\\Partner", false, false);
                                    try {
                                        section.SetString("ConsultantID", result.Partner.PartnerID);
                                        section.SetString("ConsultantContact", result.Partner.Contact);
                                        section.SetString("Consultant", result.Partner.Company);
                                        section.SetString("ConsultantEmail", result.Partner.Email);
                                        section.AcceptChanges();
                                    } finally {
                                        if (section != null) {
                                            ((IDisposable)(section)).Dispose();
                                        }
                                    }
                                }

                                // assign reseller information
                                if (result.Partner != null) {
                                    Configuration.CustomerId = result.Partner.PartnerID;
                                }

                                bResult = true;
                            }
                        }
                    }
                } catch (System.Exception ex) {
                    // Any failure outside the attempt loop ends here, such as missing installation
                    // info or a key that fails to parse. It is reported to the notification,
                    // exception and activity logs and the method returns false.
                    NotificationManager.PublishMessage("The SignIn procedure failed with the following message: " + ex.Message);
                    ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                    ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_WARNING, "Login failed: " + ex.Message);
                    bResult = false;
                } finally {
                    if (prevConnState == RemoteConnectionState.FAILED && _remoteConnState == RemoteConnectionState.OK) {
                        NotificationManager.PublishMessage("Login succeeded - previous error messages can be ignored");
                    }
                }
                // 'Login completed' is logged on every path that reaches this point, including
                // caught failures, but not on the early returns inside the loop.
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Login completed");
                return bResult;
            }
        }

        /// <summary>
        /// Adds a Product Key at the license server and stores the Product Keys or licenses received
        /// </summary>
        /// <param name="newProductKey"></param>
        /// <param name="productKeyType"></param>
        /// <returns></returns>
        public string AddProductKey(string newProductKey, PRODUCTKEY_TYPE productKeyType) {
            // Sends a new product key to the server and reports the outcome as text. Failures
            // return the exception message, the server's message or a fixed failure text. Unlike
            // SignIn it takes no lock, does not rewrite the stored licensing section and does not
            // run ValidateProductKeys.
            try {
                // Connect to SOAP WebService on remotem server
                using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                    server.Url = Configuration.LicenseServer;

                    System.Net.WebProxy proxy = Configuration.GetProxy();
                    if (proxy != null) {
                        server.Proxy = proxy;
                    }

                    {
                        PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = GetInstallationInfo();
                        PellaLor.Enterprise.Web.SEMConnect.SignInResultInfo result = null;
                        int i = 0;
                        while (i != 2) {
                            bool bCallSuccess = true;
                            try {
                                // The key type enum is sent as its integer value.
                                result = server.AddProductKey(info, newProductKey, System.Convert.ToInt32(productKeyType));
                                bCallSuccess = true;
                            } catch (System.Exception ex) {
                                bCallSuccess = false;
                                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                                // A throw on the second attempt returns the exception text at
                                // once.
                                if (i + 1 == 2) {
                                    return ex.Message;
                                }
                            }
                            if (bCallSuccess && result.Results.Code != 200) {
                                bCallSuccess = false;
                                ExceptionManager.Publish(new System.Web.HttpException(404, result.Results.Code + ": " + result.Results.Message));
                                mCommunicationErrors.Add(result.Results.Code + ": " + result.Results.Message);
                                // Code -210 returns the server's message on the first attempt,
                                // without retrying through the relay scheme.
                                if (result.Results.Code == -210) {
                                    return result.Results.Message;
                                }
                                if (i + 1 == 2) {
                                    return result.Results.Message;
                                }
                            } else if (bCallSuccess
                                    && result.Results.Verification != Tools.Security.Cryptography.Hasish(info.Verification + Configuration.Identity)) {
                                bCallSuccess = false;
                                ExceptionManager.Publish(new System.SystemException("Secure communication verification failed"));
                                mCommunicationErrors.Add("-1024: Verification failed");
                                if (i + 1 == 2) {
                                    return "Secure communication verification failed";
                                }
                            }
                            if (!bCallSuccess) {
                                if (++i != 2) {
                                    server.Url = server.Url.Replace("http:", "sfproxy:");
                                    ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Failed to AddProductKey - trying alternative proxy url");
                                } else {
                                    return "Failed to communicate with the license server";
                                }
                            } else {
                                i = 2;
                            }
                        }
                        mCommunicationErrors.Clear();
                        // Adding an antivirus key moves the antivirus use-state setting from 0 to
                        // 1. Any other value is left as it is.
                        if ((productKeyType == PRODUCTKEY_TYPE.adVIRUSfighterKey) && (Configuration.VIRUSfighterPreventonUseState == 0)) {
                            Configuration.VIRUSfighterPreventonUseState = 1;
                        }

                        // Store the ProductKeys received from the SOAP-server
                        mProductKeys.Clear();
                        // The collection is rebuilt from the reply's full key list, not only the
                        // new key, and this code does not take _syncObject while it does so.
                        foreach (PellaLor.Enterprise.Web.SEMConnect.ProductKeyInfo info2 in result.ProductKeys) {
                            mProductKeys.Add(ProductKey.Parse(info2.ProductKey, info2.ProductKeyData));
                        }
                        {
                            if ((result.Partner != null) && (result.Partner.PartnerID != null)) {
                                Configuration.ConfigurationSection section = Configuration.GetSection("Software\\PellaLor\\Installation\\Partner", false, false);
                                try {
                                    section.SetString("ConsultantID", result.Partner.PartnerID);
                                    section.SetString("ConsultantContact", result.Partner.Contact);
                                    section.SetString("Consultant", result.Partner.Company);
                                    section.SetString("ConsultantEmail", result.Partner.Email);
                                    section.AcceptChanges();
                                } finally {
                                    if (section != null) {
                                        ((IDisposable)(section)).Dispose();
                                    }
                                }
                            }
                            // Reached only after a reply with code 200 and a matching Verification
                            // value.
                            return "Product key added";
                        }
                    }
                }
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                return "Failed to add product key. " + ex.Message;
            }
        }

        /// <summary>
        /// Reports the installed DLLs and platform dependencies to the server. Errors while
        /// collecting files or registry values are logged, but each attempt resets bResult to true,
        /// so a good send still returns true. The method returns false when the exchange fails or
        /// the surrounding code throws.
        /// </summary>
        public bool UpdateModules() {
            bool bResult = true;
            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Module Update initialized");
            try {
                using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                    server.Url = Configuration.LicenseServer;

                    System.Net.WebProxy proxy = Configuration.GetProxy();
                    if (proxy != null) {
                        server.Proxy = proxy;
                    }

                    // Find your version numbers
                    PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = GetInstallationInfo();

                    // Find your modules directory
                    System.Collections.ArrayList modules = new System.Collections.ArrayList();
                    try {
                        System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Configuration.AssemblyPath);
                        System.IO.FileInfo[] fi = di.GetFiles("*.dll");
                        foreach (System.IO.FileInfo fileInfo in fi) {
                            PellaLor.Enterprise.Web.SEMConnect.ModuleInfo moduleInfo = new PellaLor.Enterprise.Web.SEMConnect.ModuleInfo();
                            moduleInfo.Filename = fileInfo.Name;
                            moduleInfo.Date = fileInfo.CreationTime;
                            try {
                                moduleInfo.Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInfo.FullName).FileVersion;
                                if (moduleInfo.Version.Length == 0) {
                                    moduleInfo.Version = "0.0.0.0";
                                }
                            } catch {
                                moduleInfo.Version = "0.0.0.0";
                            }
                            modules.Add(moduleInfo);
                        }
                    } catch (System.Exception ex) {
                        // Error in update module
                        ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                        bResult = false;
                    }
                    PellaLor.Enterprise.Web.SEMConnect.ModuleInfo[] mods = modules.ToArray(typeof(PellaLor.Enterprise.Web.SEMConnect.ModuleInfo)) as PellaLor.Enterprise.Web.SEMConnect.ModuleInfo[];

                    // Find exchange version
                    PellaLor.Enterprise.Web.SEMConnect.DependencyInfo[] depend = new PellaLor.Enterprise.Web.SEMConnect.DependencyInfo[2];
                    try {
                        depend[0] = new PellaLor.Enterprise.Web.SEMConnect.DependencyInfo();
                        depend[0].Name = "Microsoft Exchange Server";
                        string exchangeVersion = Configuration.ExchangeVersionNumber;
                        depend[0].Version = (exchangeVersion.Length == 0) ? "0" : exchangeVersion;

                        // Find OS version
                        Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
                        depend[1] = new PellaLor.Enterprise.Web.SEMConnect.DependencyInfo();
                        depend[1].Name = regKey.GetValue("ProductName", "").ToString();
                        depend[1].Version = regKey.GetValue("CurrentVersion").ToString();
                        regKey.Close();
                        regKey = null;
                    } catch (System.Exception ex) {
                        // Error in reg keys
                        ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                        bResult = false;
                    }

                    PellaLor.Enterprise.Web.SEMConnect.CommunicationResultInfo status = null;
                    int i = 0;
                    // Uses the same two-attempt pattern as SignIn: a throw, a non-200 code or a
                    // wrong Verification fails the attempt, and a second failure returns false.
                    while (i != 2) {
                        try {
                            bResult = true;
                            status = server.UpdateProductInfo(info, mods, depend);
                        } catch (System.Exception ex) {
                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                            bResult = false;
                            if (i + 1 == 2) {
                                return bResult;
                            }
                        }
                        if (bResult && status.Code != 200) {
                            ExceptionManager.Publish(new System.Web.HttpException(404, status.Code + ": " + status.Message), EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                            mCommunicationErrors.Add(status.Code + ": " + status.Message);
                            bResult = false;
                            if (i + 1 == 2) {
                                return bResult;
                            }
                        } else if (bResult && status.Verification != Tools.Security.Cryptography.Hasish(info.Verification + Configuration.Identity)) {
                            ExceptionManager.Publish(new System.SystemException("Server communication verification failed"), EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                            mCommunicationErrors.Add("-1024: Verification failed");
                            bResult = false;
                            if (i + 1 == 2) {
                                return bResult;
                            }
                        }
                        if (!bResult) {
                            if (++i != 2) {
                                server.Url = server.Url.Replace("http:", "sfproxy:");
                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Failed to Update Modules - trying alternative proxy url");
                            } else {
                                return bResult;
                            }
                        } else {
                            i = 2;
                        }
                    }
                    mCommunicationErrors.Clear();
                }
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Update Modules completed");
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_WARNING, "Update Modules failed." + ex.Message);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Sends per-filter totals from the whole recorded statistics history to the server, along
        /// with an empty domain list, using the same two-attempt pattern as the other calls.
        /// </summary>
        public bool UpdateStatistics() {
            bool bResult = true;
            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Update Statistics initialized");
            try {
                using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                    server.Url = Configuration.LicenseServer;

                    System.Net.WebProxy proxy = Configuration.GetProxy();
                    if (proxy != null) {
                        server.Proxy = proxy;
                    }

                    // Find your version numbers
                    PellaLor.Enterprise.Web.SEMConnect.InstallationInfo info = GetInstallationInfo();

                    System.Collections.ArrayList moduleStats = new System.Collections.ArrayList();

                    // Gather all statistics for filters relative to GUID
                    PellaLor.Enterprise.Data.PeriodicalStatistics period = PellaLor.Enterprise.Data.Statistics.GetPeriodStatistics(System.DateTime.MinValue, System.DateTime.MaxValue, false, Int32.MinValue);

                    string curGUID = null;
                    string rowGUID = null;
                    long processed = 0;
                    long blocked = 0;
                    long ignored = 0;
                    long userblocked = 0;
                    long userunblocked = 0;
                    // Sorting by FilterGUID puts each filter's rows next to each other. The loop
                    // sums each run and emits an entry when the GUID changes or the last row is
                    // reached. Example with GUIDs A, A, B, B: rows 0 and 1 add to A; row 2 emits A
                    // and restarts the sums with row 2's counts; row 3 adds to B and, being last,
                    // emits B.
                    System.Data.DataRow[] rows = period.StatisticsData.Select("", "FilterGUID");
                    for (int i = 0, imax = rows.Length; i != imax; ++i) {
                        System.Data.DataRow row = rows[i];
                        rowGUID = row["FilterGUID"].ToString();
                        if (curGUID == null) {
                            curGUID = rowGUID;
                        }

                        if (curGUID == rowGUID) {
                            processed += System.Convert.ToInt64(row["Processed"]);
                            blocked += System.Convert.ToInt64(row["Blocked"]);
                            ignored += System.Convert.ToInt64(row["Ignored"]);
                            userblocked += System.Convert.ToInt64(row["UserBlocked"]);
                            userunblocked += System.Convert.ToInt64(row["UserUnBlocked"]);
                        }

                        if ((curGUID != rowGUID) || (i + 1 == imax)) {
                            PellaLor.Enterprise.Web.SEMConnect.FilterStatisticsInfo stat = new PellaLor.Enterprise.Web.SEMConnect.FilterStatisticsInfo();
                            // When the GUID has changed, the finished run belongs to curGUID. On a
                            // last row without a change, the two values are equal.
                            stat.FilterGUID = (curGUID != rowGUID) ? curGUID : rowGUID;
                            stat.Processed = processed;
                            stat.Blocked = blocked;
                            stat.Ignored = ignored;
                            stat.UserBlocked = userblocked;
                            stat.UserUnBlocked = userunblocked;
                            moduleStats.Add(stat);

                            processed = System.Convert.ToInt64(row["Processed"]);
                            blocked = System.Convert.ToInt64(row["Blocked"]);
                            ignored = System.Convert.ToInt64(row["Ignored"]);
                            userblocked = System.Convert.ToInt64(row["UserBlocked"]);
                            userunblocked = System.Convert.ToInt64(row["UserUnBlocked"]);

                            curGUID = rowGUID;
                        }
                    }

                    PellaLor.Enterprise.Web.SEMConnect.FilterStatisticsInfo[] list = moduleStats.ToArray(typeof(PellaLor.Enterprise.Web.SEMConnect.FilterStatisticsInfo)) as PellaLor.Enterprise.Web.SEMConnect.FilterStatisticsInfo[];

                    // Gather all statistics for domains
                    // blank for now
                    PellaLor.Enterprise.Web.SEMConnect.CommunicationResultInfo status = null;
                    int i2 = 0;
                    // Same retry rules as UpdateModules: a throw, a non-200 code or a wrong
                    // Verification fails an attempt, and a second failure returns false.
                    while (i2 != 2) {
                        try {
                            bResult = true;
                            status = server.UpdateStatistics(info, list, new PellaLor.Enterprise.Web.SEMConnect.DomainStatistics[0]);
                        } catch (System.Exception ex) {
                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                            bResult = false;
                            if (i2 + 1 == 2) {
                                return bResult;
                            }
                        }
                        if (bResult && status.Code != 200) {
                            ExceptionManager.Publish(new System.Web.HttpException(404, status.Code + ": " + status.Message));
                            mCommunicationErrors.Add(status.Code + ": " + status.Message);
                            bResult = false;
                            if (i2 + 1 == 2) {
                                return bResult;
                            }
                        } else if (bResult && status.Verification != Tools.Security.Cryptography.Hasish(info.Verification + Configuration.Identity)) {
                            ExceptionManager.Publish(new System.SystemException("Server communication verification failed"));
                            mCommunicationErrors.Add("-1024: Verification failed");
                            bResult = false;
                            if (i2 + 1 == 2) {
                                return bResult;
                            }
                        }
                        if (!bResult) {
                            if (++i2 != 2) {
                                server.Url = server.Url.Replace("http:", "sfproxy:");
                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Failed to Update Statistics - trying alternative proxy url");
                            } else {
                                return bResult;
                            }
                        } else {
                            i2 = 2;
                        }
                    }
                    mCommunicationErrors.Clear();
                }
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_PENDING, "Update Statistics Completed");
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.AT_GENERAL, STATUS_TYPE.ST_WARNING, "Update Statistics failed. " + ex.Message);
                bResult = false;
            }
            return bResult;
        }

        private void SetPartnerInfo(string resellerEmail, string consultantEmail, string consultantName) {
            // store Consultant info
            using (Configuration.ConfigurationSection section = Configuration.GetSection("Software\\PellaLor\\Installation\\Partner", false, false)) {
                section.SetString("Consultant", consultantName);
                section.SetString("ConsultantEmail", consultantEmail);
                section.AcceptChanges();
            }
        }

        private void RemovePartnerInfo() {
            //currently not in use
        }

        /// <remarks/>
        public bool SendMiniDump(string id, byte[] data, bool finished) {
            // Uploads the data together with its MD5 hash and the finished flag, returning the
            // server's answer or false when both attempts fail. Unlike the other calls, the first
            // attempt uses the 'sfproxy:' scheme and the second switches back to plain 'http:'.
            bool bResult = true;
            using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                server.Url = Configuration.LicenseServer;

                System.Net.WebProxy proxy = Configuration.GetProxy();
                if (proxy != null) {
                    server.Proxy = proxy;
                }

                server.Url = server.Url.Replace("http:", "sfproxy:");

                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // The 16-byte MD5 hash is computed over the whole data array and sent beside it.
                byte[] hash = md5.ComputeHash(data);

                int i = 0;
                while (i != 2) {
                    try {
                        bResult = server.ReceiveMiniDumpEx(id, data, hash, finished);
                    } catch (System.Exception) {
                        bResult = false;
                    }
                    // A false answer from the server counts as a failed attempt and triggers the
                    // second try.
                    if (bResult) {
                        break;
                    }
                    if (++i == 2) {
                        break;
                    }
                    server.Url = server.Url.Replace("sfproxy:", "http:");
                }
            }
            return bResult;
        }

        /// <summary>
        /// Asks the server to drop the transfer with this id, through the relay scheme first and
        /// plain http second. If both attempts fail, the exceptions are swallowed and nothing is
        /// reported.
        /// </summary>
        public void CancelMiniDumpTransfer(string id) {
            using (PellaLor.Enterprise.Web.SEMConnect.SEMConnection25 server = new PellaLor.Enterprise.Web.SEMConnect.SEMConnection25()) {
                server.Url = Configuration.LicenseServer;
                System.Net.WebProxy proxy = Configuration.GetProxy();
                if (proxy != null) {
                    server.Proxy = proxy;
                }
                server.Url = server.Url.Replace("http:", "sfproxy:");

                int i = 0;
                while (i != 2) {
                    try {
                        server.CancelMiniDumpReceive(id);
                        break;
                    } catch (System.Exception) {
                    }
                    if (++i == 2) {
                        break;
                    }
                    server.Url = server.Url.Replace("sfproxy:", "http:");
                }
            }
        }

        /// <summary>
        /// Signs in
        /// </summary>
        internal void BeginLogin() {
            try {
                // Queues SignIn and returns at once. Only exceptions raised while queuing are
                // caught here; SignIn handles and logs its own.
                PellaLor.Enterprise.Tools.AsyncHelper.FireAndForget(new CommunicationDelegate(this.SignIn));
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
            }
        }

        // used to Update Statistics (to license server)

        internal void BeginUpdateStatistics() {
            try {
                // Queues UpdateStatistics and returns at once. As with BeginLogin, only queuing
                // errors are caught here.
                PellaLor.Enterprise.Tools.AsyncHelper.FireAndForget(new CommunicationDelegate(this.UpdateStatistics));
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
            }
        }

        /// <summary>
        /// Runs on a timer thread. It works through the static Instance rather than this object and
        /// creates a new instance if Stop has cleared it; that new instance enables its own timers
        /// in its constructor.
        /// </summary>
        private void Timer_SignIn_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            try {
                if (Instance == null) {
                    Instance = new License();
                }
                Instance.BeginLogin();
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
            }
        }

        /// <summary>
        /// Follows the same pattern as the sign-in handler but starts a statistics upload on the
        /// shared instance.
        /// </summary>
        private void Timer_Statistics_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            try {
                if (Instance == null) {
                    Instance = new License();
                }
                Instance.BeginUpdateStatistics();
            } catch (System.Exception ex) {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.IMPORTANT_INFORMATION);
            }
        }

        /// <summary>
        /// Disabling the timers ends the periodic cycles. Direct calls such as SignIn or
        /// AddProductKey still work on the instance afterwards.
        /// </summary>
        public void Dispose() {
            if (!IsDisposed) {
                this.Timer_SignIn.Enabled = false;
                this.Timer_Statistics.Enabled = false;
            }
        }

        private delegate void TimerProc(System.IntPtr hWnd, uint nMsg, int nIDEvent, int dwTime);

        /// <summary>
        /// Matches SignIn and UpdateModules, which both take no parameters and return bool.
        /// </summary>
        private delegate bool CommonAsync();
    }
}
