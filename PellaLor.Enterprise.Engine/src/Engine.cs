/*
 * Runs the core of the service. Start builds the user directory, the mail-server module, the
 * processing and blocking queues and licensing, then publishes this instance over a TCP remoting
 * channel so the administration site can call the IEngine members. Messages enter the processing
 * queue through FilterMessage and, once a filter blocks them, the blocking queue through
 * BlockMessage; the static Current lets the queues reach the engine. Most administration members
 * pack their results into one-table data sets with accepted changes. Stop tears these parts down
 * in the reverse order of Start and nulls the fields, so members that use them need Start to have
 * run.
 */
namespace PellaLor.Enterprise {
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Data;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using System.Web;
    using PellaLor.Enterprise.Interface;
    using PellaLor.Enterprise.MailServer;
    using PellaLor.Enterprise.UserDirectory;

    /// <summary>
    /// The engine of the PellaLor service: it joins the user directory, the mail server and the
    /// filters, and is published with .NET Remoting for the administration site.
    /// </summary>
    public sealed class Engine : MarshalByRefObject, IEngine {
        /// <summary>
        /// One worker: the filters count in the registry, and Mono's registry loses writes to
        /// one key from several threads at once.
        /// </summary>
        private const int PROCESSING_THREADS = 1;
        /// <summary>
        /// Worker count handed to the blocking queue.
        /// </summary>
        private const int BLOCKING_THREADS = 1;

        /// <summary>
        /// Set by the constructor, so it points at the most recently built Engine.
        /// </summary>
        private static Engine _current = null;

        private IUserDirectoryModule _userDirectory = null;
        private IMailServerModule _mailServer = null;
        private ProcessingQueue _processingQueue = null;
        private BlockingQueue _blockingQueue = null;
        private Licencing _licencing = null;
        private TcpChannel _channel = null;

        public Engine() {
            _current = this;
        }

        /// <summary>
        /// The engine of this process, which the queues call back.
        /// </summary>
        public static Engine Current {
            get { return _current; }
        }

        #region Start and stop
        public void Start() {
            _userDirectory = new ActiveDirectory();
            ExchangeServer exchangeServer = new ExchangeServer();
            // The mail-server module is given this engine so it can hand messages back to it.
            exchangeServer.PellaLorEngine = this;
            _mailServer = exchangeServer;

            _processingQueue = new ProcessingQueue(PROCESSING_THREADS);
            _blockingQueue = new BlockingQueue(BLOCKING_THREADS);

            // Licencing takes the engine by ref, and this cannot be passed by ref, so it is copied
            // into a local first.
            Engine engine = this;
            _licencing = new Licencing(ref engine);

            EnginePerfMon.InitializePerfMon();

            // The administration site sends data sets, so the channel accepts them.
            BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
            // With the default Low level, a DataSet argument from the administration site would be
            // refused when deserialized.
            formatter.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties.Add("name", "PellaLorEngine");
            properties.Add("port", Configuration.EnginePort);
            _channel = new TcpChannel(properties, null, formatter);
            // The second argument registers the channel without requiring a secured connection.
            ChannelServices.RegisterChannel(_channel, false);
            // Publishes this existing instance, so remote callers share the same queues and
            // modules; InitializeLifetimeService returning null keeps remoting from dropping it.
            RemotingServices.Marshal(this, "PellaLor/Engine", typeof(IEngine));

            ExceptionManager.PublishMessage("PellaLor Enterprise engine started on port " + Configuration.EnginePort);
        }

        public void Stop() {
            // Remote access is cut first, so no new administration calls arrive while the parts
            // below are disposed.
            if (_channel != null) {
                RemotingServices.Disconnect(this);
                ChannelServices.UnregisterChannel(_channel);
                _channel = null;
            }
            if (_licencing != null)
                _licencing.Dispose();
            // An error while removing the performance counters is published and swallowed, so the
            // rest of Stop still runs.
            if (Configuration.Perfmon) {
                try {
                    EnginePerfMon.UnInitializePerfMon();
                } catch (Exception ex) {
                    ExceptionManager.Publish(ex);
                }
            }
            if (_blockingQueue != null)
                _blockingQueue.Dispose();
            if (_processingQueue != null)
                _processingQueue.Dispose();
            // The mail server is disposed only when its type implements IDisposable.
            if (_mailServer is IDisposable)
                ((IDisposable)_mailServer).Dispose();
            _licencing = null;
            _blockingQueue = null;
            _processingQueue = null;
            _mailServer = null;
            _userDirectory = null;

            ExceptionManager.PublishMessage("PellaLor Enterprise engine stopped");
        }
        #endregion

        public IMailServerModule MailServer {
            get { return _mailServer; }
        }

        public IUserDirectoryModule UserDirectory {
            get { return _userDirectory; }
        }

        #region Messages
        /// <summary>
        /// Messages are only queued here; the filtering happens on the processing queue's worker.
        /// </summary>
        public void FilterMessage(IMailMessage message) {
            _processingQueue.Enqueue(message);
        }

        /// <summary>
        /// Hands a message that a filter blocked on to the blocking queue.
        /// </summary>
        public void BlockMessage(IMailMessage message) {
            _blockingQueue.Enqueue(message);
        }

        /// <summary>
        /// Properties come from the mail server for the message's owner; the message itself is not
        /// changed here.
        /// </summary>
        public StringDictionary GetFilterProperties(string filterGuid, ref IMailMessage message) {
            return _mailServer.GetFilterProperties(filterGuid, message.Owner);
        }

        /// <summary>
        /// Every client message goes to every loaded filter, with properties fetched anew for each
        /// pair. text is a fresh copy for each filter, so one filter's change to it does not reach
        /// the next. message is passed by ref, so a filter that replaces it affects the filters
        /// after it. A filter that throws is published and the loop goes on.
        /// </summary>
        public void ProcessClientMessages(IMailMessage message) {
            ISPAMfilter[] filters = ProcessingQueue.GetLoadedFilters();
            foreach (string clientMessage in message.ClientMessages) {
                foreach (ISPAMfilter filter in filters) {
                    string text = clientMessage;
                    StringDictionary properties = GetFilterProperties(filter.ModuleGUID.ToString("D"), ref message);
                    try {
                        filter.ProcessClientMessages(ref message, ref text, ref properties);
                    } catch (Exception ex) {
                        ExceptionManager.Publish(ex);
                    }
                }
            }
        }
        #endregion

        #region Administration
        /// <summary>
        /// Plain string equality against the stored value, which SetAdminPassword keeps in
        /// URL-encoded form.
        /// </summary>
        public bool ValidateAdminPassword(string password) {
            return password == Configuration.AdminPassword;
        }

        /// <summary>
        /// Keeps the password in the form the logon page sends it (URL-encoded).
        /// </summary>
        public void SetAdminPassword(string currentPassword, string newPassword) {
            // Both passwords are URL-encoded before use; for example, "a b" is compared and stored
            // as "a+b".
            if (!ValidateAdminPassword(HttpUtility.UrlEncode(currentPassword)))
                throw new ArgumentException("The current password is not correct.");
            Configuration.AdminPassword = HttpUtility.UrlEncode(newPassword);
        }

        /// <summary>
        /// Length of the directory's array of filter-enabled users, widened to long.
        /// </summary>
        public long FilterEnabledUserCount {
            get { return _userDirectory.FilterEnabledUsers.Length; }
        }

        public DataSet GetUserlist() {
            DataTable dt = new DataTable("Users");
            dt.Columns.Add("Username", typeof(string));
            dt.Columns.Add("Fullname", typeof(string));
            dt.Columns.Add("MailboxUsername", typeof(string));
            dt.Columns.Add("MailboxDomainName", typeof(string));
            dt.Columns.Add("FilterEnabled", typeof(bool));
            dt.Columns.Add("ToolbarEnabled", typeof(bool));
            // One row for each directory user, with values in the column order added above.
            foreach (IUser user in _userDirectory.AllUsers)
                dt.Rows.Add(new object[] { user.Username, user.Fullname, user.MailboxUsername, user.MailboxDomainName, user.FilterEnabled, user.ToolbarEnabled });
            return InDataSet(dt);
        }

        /// <summary>
        /// Rows are matched to users by mailbox user name and domain, and rows with no matching
        /// user are skipped. The mail server is told only when a flag actually changes. For
        /// example, a row with FilterEnabled true for a user who is already enabled, and an
        /// unchanged toolbar flag, causes no update.
        /// </summary>
        public void UpdateUserlist(DataSet changedUsers) {
            foreach (DataRow row in changedUsers.Tables[0].Rows) {
                IUser user = _userDirectory[row["MailboxUsername"].ToString(), row["MailboxDomainName"].ToString()];
                if (user == null)
                    continue;
                // Convert.ToBoolean throws on DBNull, so both flag columns must hold values in
                // every row.
                bool filterEnabled = Convert.ToBoolean(row["FilterEnabled"]);
                bool toolbarEnabled = Convert.ToBoolean(row["ToolbarEnabled"]);
                if (filterEnabled == user.FilterEnabled && toolbarEnabled == user.ToolbarEnabled)
                    continue;

                if (filterEnabled != user.FilterEnabled) {
                    if (filterEnabled) user.EnableFilter(); else user.DisableFilter();
                }
                if (toolbarEnabled != user.ToolbarEnabled) {
                    if (toolbarEnabled) user.EnableToolbar(); else user.DisableToolbar();
                }
                _mailServer.UpdateUserState(user);
            }
        }

        /// <summary>
        /// ToolbarIMG is the file of the toolbar image that the users' configuration messages
        /// attach; ToolbarIMGData is that image, Base64 encoded.
        /// </summary>
        public DataSet GetToolbarSettings() {
            DataTable dt = new DataTable("ToolbarSettings");
            dt.Columns.Add("ToolbarURI", typeof(string));
            dt.Columns.Add("ToolbarIMG", typeof(string));
            dt.Columns.Add("ToolbarIMGData", typeof(string));
            string image = Configuration.ToolbarIMG;
            // An empty or missing image path gives empty image data rather than an error.
            string imageData = (image != "" && File.Exists(image)) ? Convert.ToBase64String(File.ReadAllBytes(image)) : "";
            dt.Rows.Add(new object[] { Configuration.ToolbarURI, image, imageData });
            return InDataSet(dt);
        }

        /// <summary>
        /// A new image arrives as ToolbarIMGData and is kept as a file beside the engine.
        /// </summary>
        public void SetToolbarSettings(DataSet newToolbarSettings) {
            // Only the first row is read. The URI is always replaced, while the image changes only
            // when data is given, so an empty ToolbarIMGData keeps the current file.
            DataRow row = newToolbarSettings.Tables[0].Rows[0];
            Configuration.ToolbarURI = row["ToolbarURI"].ToString();
            if (!row.IsNull("ToolbarIMGData") && row["ToolbarIMGData"].ToString() != "") {
                // The file name is fixed, so each new image overwrites the previous one.
                string image = Path.Combine(Framework.AssemblyPath, "toolbar.bmp");
                File.WriteAllBytes(image, Convert.FromBase64String(row["ToolbarIMGData"].ToString()));
                Configuration.ToolbarIMG = image;
            }
        }
        #endregion

        #region Filters
        public DataSet GetFilters() {
            DataTable dt = new DataTable("Filters");
            dt.Columns.Add("ModuleGUID", typeof(string));
            dt.Columns.Add("ModuleShortName", typeof(string));
            dt.Columns.Add("ModuleFullName", typeof(string));
            dt.Columns.Add("ModuleDescription", typeof(string));
            // One row per loaded filter, with the GUID in "D" form (hyphenated, no braces) as the
            // other filter calls expect it.
            foreach (ISPAMfilter filter in ProcessingQueue.GetLoadedFilters())
                dt.Rows.Add(new object[] { filter.ModuleGUID.ToString("D"), filter.ModuleShortName, filter.ModuleFullName, filter.ModuleDescription });
            return InDataSet(dt);
        }

        public string GetFilterAdminFullname(string filterGuid) {
            // A GUID that names no loaded filter gives an empty string.
            ISPAMfilter filter = ProcessingQueue.GetFilterByGUID(filterGuid);
            return filter == null ? "" : filter.FilterAdmin;
        }

        public void SetFilterSettings(string filterGuid, DataSet filterSettings) {
            // The GUID must name a loaded filter; these three calls use the lookup result
            // directly.
            ProcessingQueue.GetFilterByGUID(filterGuid).SetFilterSettings(filterSettings);
        }

        public DataSet GetFilterSettings(string filterGuid) {
            return ProcessingQueue.GetFilterByGUID(filterGuid).GetFilterSettings();
        }

        public DataSet GetFilterStatistics(string filterGuid) {
            return ProcessingQueue.GetFilterByGUID(filterGuid).GetFilterStatistics();
        }
        #endregion

        #region Statistics
        public DataSet GetGlobalStatistics() {
            return Statistics.Collect.GetGlobalStatistics();
        }

        public DataSet GetUserStatistics() {
            return Statistics.Collect.GetUserStatistics();
        }
        #endregion

        #region Product keys
        public DataSet GetActiveProductKeys() {
            return _licencing.ProductKeys.ActiveProductKeysAsDataSet();
        }

        public DataSet GetProductKeys() {
            return _licencing.ProductKeys.ProductKeysAsDataSet();
        }

        public string AddProductKey(string productKey) {
            return _licencing.AddProductKey(productKey);
        }
        #endregion

        /// <summary>
        /// Table EngineVersionInfo holds the engine, the mail server and the user directory, in
        /// that order; table FilterVersionInfo holds the filters.
        /// </summary>
        public DataSet GetVersionInfo() {
            DataSet ds = new DataSet();
            DataTable modules = NewVersionTable("EngineVersionInfo");
            // The engine's version is that of the assembly defining Engine; each module reports
            // the version of its own assembly.
            modules.Rows.Add(new object[] { "PellaLor Enterprise Engine", "Processes messages through the filters", VersionOf(this) });
            modules.Rows.Add(new object[] { _mailServer.ModuleFullName, _mailServer.ModuleDescription, VersionOf(_mailServer) });
            modules.Rows.Add(new object[] { _userDirectory.ModuleFullName, _userDirectory.ModuleDescription, VersionOf(_userDirectory) });
            ds.Tables.Add(modules);

            DataTable filters = NewVersionTable("FilterVersionInfo");
            foreach (ISPAMfilter filter in ProcessingQueue.GetLoadedFilters())
                filters.Rows.Add(new object[] { filter.ModuleFullName, filter.ModuleDescription, VersionOf(filter) });
            ds.Tables.Add(filters);
            // Marks every row of both tables unchanged before the data set is sent.
            ds.AcceptChanges();
            return ds;
        }

        private static DataTable NewVersionTable(string name) {
            DataTable dt = new DataTable(name);
            dt.Columns.Add("ModuleName", typeof(string));
            dt.Columns.Add("ModuleDescription", typeof(string));
            dt.Columns.Add("ModuleVersion", typeof(string));
            return dt;
        }

        private static string VersionOf(object module) {
            return module.GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// AcceptChanges marks the rows unchanged, so the data set reaches the caller with no
        /// pending row changes.
        /// </summary>
        private static DataSet InDataSet(DataTable dt) {
            dt.AcceptChanges();
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// Lives as long as the service.
        /// </summary>
        public override object InitializeLifetimeService() {
            // Returning null gives the object no lease, so remoting never disconnects it for being
            // idle.
            return null;
        }
    }
}
