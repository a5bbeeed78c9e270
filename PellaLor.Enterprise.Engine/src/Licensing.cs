/*
 * Keeps licence keys in step with a remote licence server and enforces the mailbox count they
 * allow. Loading the type confirms registration once if the installation registry key is not yet
 * marked done, then loads saved keys; Start runs a timer that spawns a logon thread after one
 * second and hourly after that. Each server call sends a fresh nonce and rejects replies whose
 * verification differs from Framework.Hasish of nonce plus Identity, or whose return code is not
 * 200. Each CommunicationException counts a failure in shared static state, and each success
 * removes one; too many stops the service.
 */
namespace PellaLor.Enterprise
{
    using System;
    using Microsoft.Win32;
    using System.ServiceProcess;
    using System.Collections;
    using System.Data;
    using System.Diagnostics;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Timers;

    #region using SFCmm
    using SfCmm = PellaLor.Enterprise;
    #endregion

	/// <summary>
	/// Licensing
	/// </summary>
	internal sealed class Licensing
	{
		// Many licenceses of different types
        private static ProductKeyCollection _productKeys;
		/// <summary>
		/// A shortfall must be seen more than 3 times, that is a fourth time, before
		/// ValidateLicenceCount disables any mailboxes.
		/// </summary>
		private const int ALLOWED_LICENSE_ERORRS = 3;
		/// <summary>
		/// RegisterFaiure stops the service once the count goes above 5, that is at the sixth net
		/// failure.
		/// </summary>
		private const int ALLOWED_CONNECTION_ERRORS = 5;

        /// <summary>
        /// Counts licence shortfalls seen by ValidateLicenceCount; it is reset only after mailboxes
        /// are disabled, so shortfalls need not be consecutive to add up.
        /// </summary>
        private static int _licenseErrors;
		/// <summary>
		/// Net count of communication failures: raised by every CommunicationException constructor
		/// and lowered by one, never below zero, after each successful server call.
		/// </summary>
		private static int _connectionErrors;

        /// <summary>
        /// Drives scheduled logons; its first tick comes after one second, and LoginEventHandler
        /// then stretches the interval to one hour.
        /// </summary>
        private static System.Timers.Timer _loginTimer;
        /// <summary>
        /// Holds only the most recently started logon thread, since each tick replaces the
        /// reference.
        /// </summary>
        private static Thread _loginThread;

		/// <summary>
		/// Runs on first use of the type, so registration confirmation and key loading happen
		/// before Start or ProductKeys can be used.
		/// </summary>
		static Licensing()
		{
            _productKeys = new ProductKeyCollection();
		    _licenseErrors = 0;
            _connectionErrors = 0;

            // May call the server through ConfirmRegistration, and throws ConfigurationException
            // when the installation key is missing, in which case the type does not initialise.
            LoadConfig();

			// Restores keys saved by earlier logons under Identity and MachineKey, so ProductKeys
			// has content before the first scheduled logon finishes.
			_productKeys.LoadKeys(SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey);
		}

        public static void Start()
        {
            // System.Timers.Timer repeats by default, so after this one-second first tick, later
            // ticks follow at whatever interval the handler sets.
            _loginTimer = new System.Timers.Timer(1000);
            _loginTimer.Elapsed += new ElapsedEventHandler(LoginEventHandler);
            _loginTimer.Start();
        }

        /// <summary>
        /// Holds no state of its own; each method builds connection details, makes one server call,
        /// verifies the reply and then updates the shared static key set and failure counter.
        /// </summary>
        class LicensingEngine : IDisposable
        {
			/// <summary>
			/// Sends the product key to server and recieves the sum key combining 
			/// all licence information for this product
			/// </summary>
			/// <param name="productKey">Product key from Client</param>
			public void AddProductKey(string productKey)
			{
                SFConnect.AddProductKey_Result result = null;
                // The nonce in these details is what the reply's verification is checked against
                // once the call returns.
                SFConnect.ConnectionDetails connection = CreateConnectionDetails();
                using (SFConnect.PellaLorEnterpriseConnection call = new SFConnect.PellaLorEnterpriseConnection())
                {
                    call.Url = SfCmm.Configuration.LicenseServer;
                    result = call.AddProductKey(productKey, connection);
                }
				// Validate return key verification to ensure server is genuine
                if (result.Connection.Verification != Framework.Hasish(connection.Verificaition + SfCmm.Configuration.Identity))
					throw new CommunicationException("Failed to validate server response", WebExceptionStatus.TrustFailure);

				// Check for errors returned from server
                if (result.Connection.ReturnCode != 200)
					throw new CommunicationException("Server responsed error in request.\n" +
                        result.Connection.ReturnMessage, WebExceptionStatus.UnknownError);

                // Unlike a logon, the new sum key is added to the existing set rather than
                // replacing it, and the whole set is then saved.
                _productKeys.Add(ProductKeyCollection.FromSumKey(result.Key.Key, result.Key.Verification,
                        SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey));
                _productKeys.SaveKeys(SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey);
                SfCmm.Configuration.CustomerId = result.CustomerID;
                // Success takes one off the failure count instead of resetting it; five failures
                // followed by one success leave 4.
                if (_connectionErrors > 0)
                    _connectionErrors--;

			}

			/// <summary>
			/// Validates registration. Raises runtime exception if failed
			/// </summary>
			public void ConfirmRegistration()
			{
				// Sends contact, installation and host details plus the product's module set;
				// LoadConfig runs it until the installation is marked as registered.
				ExceptionManager.PublishMessage("Confirming installation details", EventLogEntryType.Warning);
                SFConnect.Connection_Result result = null;
                SFConnect.ConnectionDetails connection = CreateConnectionDetails();
                using (SFConnect.PellaLorEnterpriseConnection call = new SFConnect.PellaLorEnterpriseConnection())
                {
                    call.Url = SfCmm.Configuration.LicenseServer;

                    SFConnect.Registration customerRegistration = new SFConnect.Registration();
                    customerRegistration.Company = SfCmm.Configuration.Company;
                    customerRegistration.Contact = SfCmm.Configuration.Contact;
                    customerRegistration.Email = SfCmm.Configuration.Email;

                    SFConnect.Registration_Installation installation = new SFConnect.Registration_Installation();
                    installation.Identity = SfCmm.Configuration.Identity;
                    installation.MachineIdentity = SfCmm.Configuration.MachineKey;
                    installation.MailServer = "Microsoft Exchange Server";
                    // The mail server setup key may be absent, leaving MailServerVersion unset
                    // while the fixed name is still sent; when the key exists without "Services
                    // Version", "0" is used.
                    RegistryKey mailServer = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Setup");
                    if (mailServer != null)
                    {
                        installation.MailServerVersion = mailServer.GetValue("Services Version", "0").ToString();
                        mailServer.Close();
                    }

                    RegistryKey winOs = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
                    installation.WindowsOS = winOs.GetValue("ProductName", "").ToString();
                    installation.WindowsVersion = winOs.GetValue("CurrentVersion").ToString();
                    winOs.Close();

                    SFConnect.Registration_Product product = new SFConnect.Registration_Product();
                    DataSet ds = Engine.Current.GetFilters();
                    // Builds a comma-separated list of filter module GUIDs: rows A and B give
                    // "A,B," and the trailing comma is cut to leave "A,B"; with no rows the string
                    // stays empty.
                    product.ModuleFilterGuids = "";
                    foreach (DataRow row in ds.Tables[0].Rows)
                        product.ModuleFilterGuids = product.ModuleFilterGuids + row["ModuleGUID"].ToString() + ",";
                    if (product.ModuleFilterGuids.EndsWith(","))
                        product.ModuleFilterGuids = product.ModuleFilterGuids.Remove(product.ModuleFilterGuids.Length - 1, 1);

                    product.ModuleMailServer = Engine.Current.MailServer.ModuleFullName;
                    product.ModuleMailServerVersion = Assembly.GetAssembly(Engine.Current.MailServer.GetType()).GetName().Version.ToString(4);
                    product.ModuleUserDirectory = Engine.Current.UserDirectory.ModuleFullName;
                    product.ModuleUserDirectoryVersion = Assembly.GetAssembly(Engine.Current.UserDirectory.GetType()).GetName().Version.ToString(4);
                    product.ProductName = SfCmm.Configuration.Name;
                    // GetCallingAssembly returns the assembly of the method that called
                    // ConfirmRegistration, so the reported version depends on the caller.
                    product.ProductVersion = Assembly.GetCallingAssembly().GetName().Version.ToString(4);

                    result = call.ConfirmRegistration(customerRegistration, installation, product, connection);
                }
				// Validate return key verification to ensure server is genuine
                if (result.Verification != Framework.Hasish(connection.Verificaition + SfCmm.Configuration.Identity))
					throw new CommunicationException("Failed to validate server response", WebExceptionStatus.TrustFailure);

				// Check for errors returned from server
                if (result.ReturnCode != 200)
					throw new CommunicationException("Server responsed error in request.\n" + result.ReturnMessage, WebExceptionStatus.UnknownError);

                if (_connectionErrors > 0)
                    _connectionErrors--;

			}

            /// <summary>
            /// Logon used by the timer: like Login, but it also sends the module set and processing
            /// statistics through Logon12. Exceptions thrown by that call are not wrapped, so only
            /// the checks after it add to the failure count.
            /// </summary>
            public void LoginEx()
			{
                SFConnect.Logon_Result result = null;
                SFConnect.ConnectionDetails connection = CreateConnectionDetails();
                using (SFConnect.PellaLorEnterpriseConnection call = new SFConnect.PellaLorEnterpriseConnection())
                {
                    call.Url = SfCmm.Configuration.LicenseServer;

                    SFConnect.Registration_Product product = new SFConnect.Registration_Product();
                    DataSet ds = Engine.Current.GetFilters();
                    product.ModuleFilterGuids = "";
                    foreach (DataRow row in ds.Tables[0].Rows)
                        product.ModuleFilterGuids = product.ModuleFilterGuids + row["ModuleGUID"].ToString() + ",";
                    if (product.ModuleFilterGuids.EndsWith(","))
                        product.ModuleFilterGuids = product.ModuleFilterGuids.Remove(product.ModuleFilterGuids.Length - 1, 1);

                    product.ModuleMailServer = Engine.Current.MailServer.ModuleFullName;
                    product.ModuleMailServerVersion = Assembly.GetAssembly(Engine.Current.MailServer.GetType()).GetName().Version.ToString(4);
                    product.ModuleUserDirectory = Engine.Current.UserDirectory.ModuleFullName;
                    product.ModuleUserDirectoryVersion = Assembly.GetAssembly(Engine.Current.UserDirectory.GetType()).GetName().Version.ToString(4);
                    product.ProductName = SfCmm.Configuration.Name;
                    product.ProductVersion = Assembly.GetCallingAssembly().GetName().Version.ToString(4);

                    // Statistics fields keep their defaults when the engine reports nothing, and
                    // per-filter entries are added only for filters whose statistics have at least
                    // one row.
                    SFConnect.Statistics statistics = new SFConnect.Statistics();
                    if (Engine.Current != null)
                    {
                        ds = Engine.Current.GetGlobalStatistics();
                        if ((ds != null) &&
                            (ds.Tables.Count > 0) &&
                            (ds.Tables[0].Rows.Count > 0))
                        {
                            // Unboxing with (long) needs these columns to hold Int64 values; any
                            // other stored type throws InvalidCastException.
                            statistics.Processed = (long)ds.Tables[0].Rows[0]["Processed"];
                            statistics.Blocked = (long)ds.Tables[0].Rows[0]["Blocked"];
                        }

                        ds = Engine.Current.GetFilters();
                        if ((ds != null) &&
                            (ds.Tables.Count > 0) &&
                            (ds.Tables[0].Rows.Count > 0))
                        {
                            ArrayList al = new ArrayList();
                            foreach (DataRow filter in ds.Tables[0].Rows)
                            {
                                DataSet stats = Engine.Current.GetFilterStatistics(filter["ModuleGUID"].ToString());
                                if ((stats != null) &&
                                    (stats.Tables.Count > 0) &&
                                    (stats.Tables[0].Rows.Count > 0))
                                {
                                    SFConnect.FilterStatistics fs = new SFConnect.FilterStatistics();
                                    fs.FilterGUID = filter["ModuleGUID"].ToString();
                                    fs.Processed = (long)stats.Tables[0].Rows[0]["Processed"];
                                    fs.Blocked = (long)stats.Tables[0].Rows[0]["Blocked"];
                                    al.Add(fs);
                                }
                            }
                            // ArrayList.ToArray(Type) returns a typed array, so the as cast yields
                            // FilterStatistics[], which is empty when no filter qualified.
                            statistics.Filters =
                                al.ToArray(typeof(SFConnect.FilterStatistics)) as
                                SFConnect.FilterStatistics[];
                        }
                    }
                    result = call.Logon12(connection, product, statistics);

                }

				if (result == null)
				{
					throw new CommunicationException("Response from server failed", WebExceptionStatus.ReceiveFailure);
				}
				// Validate return key verification to ensure server is genuine
                if (result.Connection.Verification != Framework.Hasish(connection.Verificaition + SfCmm.Configuration.Identity))
					throw new CommunicationException("Failed to validate server response", WebExceptionStatus.TrustFailure);

				// Check for errors returned from server
                if (result.Connection.ReturnCode != 200)
					throw new CommunicationException("Server responsed error in request.\n" + 
                        result.Connection.ReturnMessage, WebExceptionStatus.UnknownError);

                SfCmm.Configuration.CustomerId = result.CustomerId;


                // The reply carries the full key set: existing keys are cleared, replaced by the
                // returned ones and saved, so keys the server no longer returns are dropped
                // locally too.
                _productKeys.Clear();
                foreach (SFConnect.ProductKeyInfo info in result.Keys)
                {
                    _productKeys.Add(ProductKeyCollection.FromSumKey(info.Key, info.Verification,
                        SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey));
                }
                _productKeys.SaveKeys(SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey);

                // Runs after the keys are replaced, so the licence total reflects the server's
                // latest answer.
                ValidateLicenceCount();
                if (_connectionErrors > 0)
                    _connectionErrors--;

			}

			/// <summary>
			/// Logs to the license server
			/// </summary>
			public void Login()
			{
                // Any exception from the call is wrapped in CommunicationException, so a network
                // failure here counts toward the failure limit.
                SFConnect.Logon_Result result = null;
                SFConnect.ConnectionDetails connection = CreateConnectionDetails();
                using (SFConnect.PellaLorEnterpriseConnection call = new SFConnect.PellaLorEnterpriseConnection())
                {
                    call.Url = SfCmm.Configuration.LicenseServer;

                    try
                    {
                        result = call.Logon(connection);
                    }
                    catch (Exception x)
                    {
                        throw new CommunicationException("Communication failed", x);
                    }
                }

				if (result == null)
				{
					throw new CommunicationException("Response from server failed", WebExceptionStatus.ReceiveFailure);
				}
				// Validate return key verification to ensure server is genuine
                if (result.Connection.Verification != Framework.Hasish(connection.Verificaition + SfCmm.Configuration.Identity))
					throw new CommunicationException("Failed to validate server response", WebExceptionStatus.TrustFailure);

				// Check for errors returned from server
                if (result.Connection.ReturnCode != 200)
					throw new CommunicationException("Server responsed error in request.\n" +
                        result.Connection.ReturnMessage, WebExceptionStatus.UnknownError);

                SfCmm.Configuration.CustomerId = result.CustomerId;


                _productKeys.Clear();
                foreach (SFConnect.ProductKeyInfo info in result.Keys)
                {
                    _productKeys.Add(ProductKeyCollection.FromSumKey(info.Key, info.Verification,
                        SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey));
                }
                _productKeys.SaveKeys(SfCmm.Configuration.Identity, SfCmm.Configuration.MachineKey);

                ValidateLicenceCount();
                if (_connectionErrors > 0)
                    _connectionErrors--;
			}

			/// <summary>
			/// Dispose
			/// </summary>
            void IDisposable.Dispose()
            {
                System.GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The fresh GUID in "D" form, 36 hyphenated characters, is the nonce the reply must
            /// match through Framework.Hasish. Exceptions are published, and the partly filled
            /// object is still returned. Clients stays 0 when no engine or user directory is
            /// loaded.
            /// </summary>
            private SFConnect.ConnectionDetails CreateConnectionDetails()
            {
                SFConnect.ConnectionDetails info = new SFConnect.ConnectionDetails();
                try
                {
                    info.Identity = Configuration.Identity;
                    info.MachineIdentity = Configuration.MachineKey;
                    info.Email = Configuration.Email;
                    info.Verificaition = Guid.NewGuid().ToString("D");

                    info.Clients = 0;
                    if (Engine.Current != null && Engine.Current.UserDirectory != null)
                        info.Clients = Engine.Current.UserDirectory.FilterEnabledUsers.Length;

                }
                catch (Exception ex)
                {
                    ExceptionManager.PublishMessage("Failed to create connection information\n" + ex.ToString());
                }
                return info;
            }

            /// <summary>
            /// Compares the mailbox total of active keys with filter-enabled users. Keys for 5 and
            /// 5 mailboxes give 10; with 12 enabled users a warning is logged each time, and on the
            /// fourth shortfall filtering is turned off for 2 users and the counter resets.
            /// </summary>
            private void ValidateLicenceCount()
            {
                // Count the number of licenses in sum key
                ProductKey[] activeKeys = _productKeys.ActiveKeys();
                long licenses = 0;
                foreach (ProductKey key in activeKeys)
                    licenses += key.MailboxCount;

                // Count filter enabled users
                long fEnabled = Engine.Current.UserDirectory.FilterEnabledUsers.Length;

                if (fEnabled > licenses)
                {
                    ExceptionManager.PublishMessage("You have " + fEnabled +
                        " PellaLor enabled mailboxes, but only " +
                        licenses + " client licences.", EventLogEntryType.Warning);

                    if (++_licenseErrors > ALLOWED_LICENSE_ERORRS)
                    {
                        long free = fEnabled - licenses;

                        ExceptionManager.PublishMessage("Due to missing licenses PellaLor has disabled " + 
                            "filtering on " + free + " mailboxes", 
                            EventLogEntryType.Error);

                        DataSet changed = Engine.Current.GetUserlist();
                        // The first "free" rows in Select's order are switched off, stopping early
                        // if fewer rows are enabled than the shortfall.
                        DataRow[] enabled = changed.Tables[0].Select("FilterEnabled=true");

                        for (int i = 0; i < free; ++i)
                        {
                            if (i >= enabled.Length) break;
                            enabled[i]["FilterEnabled"] = false;
                        }

                        // The whole edited user list is written back in one call.
                        Engine.Current.UpdateUserlist(changed);
                        _licenseErrors = 0;
                    }
                }
            }
        }

		/// <summary>
		/// Load configuration
		/// </summary>
        private static void LoadConfig()
        {
            // Opened writable because the Register value may be set below.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\PellaLor\Installation", true);
            if (key != null)
            {
                // Any Register stage other than 2, including a missing value read as 0, triggers
                // confirmation with the server.
                int stage = Convert.ToInt32(key.GetValue("Register", 0));
                if (stage != 2)
                {
                    using (LicensingEngine lic = new LicensingEngine())
                    {
                        lic.ConfirmRegistration();
                        // Written only after ConfirmRegistration returns, so a failed confirmation
                        // is tried again the next time the type loads.
                        key.SetValue("Register", 2);
                    }
                }
                key.Close();
            }
            else
            {
                throw new System.Configuration.ConfigurationException("Failed to read registration configuration");
            }
        }

        /// <summary>
        /// Every construction counts one communication failure, whether it comes from a network
        /// error, a failed verification or an error return code.
        /// </summary>
        public sealed class CommunicationException : WebException 
        {
            public CommunicationException(string message, WebExceptionStatus status) : base(message, status) {
                RegisterFaiure();
            }
            public CommunicationException(string message, Exception innerException) : base(message, innerException) {
                RegisterFaiure();
            }
            private void RegisterFaiure() {
                // Reads the outer class's private static counter. Once it exceeds 5, the service
                // controller is asked to stop the named Windows service; if that throws, the
                // engine is stopped directly.
                if (++Licensing._connectionErrors > ALLOWED_CONNECTION_ERRORS) {
                    ExceptionManager.PublishMessage("PellaLor failed communication more than " +
                        ALLOWED_CONNECTION_ERRORS + " time. Please correct the communication issue and start " +
                        "PellaLor service again");
                    try {
                        ServiceController service = new ServiceController("PellaLor");
                        service.Stop();
                    }
                    catch {
                        Engine.Current.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Every exception, including CommunicationException, is published and swallowed, so
        /// callers get no signal that adding the key failed.
        /// </summary>
        public static void AddProductKey(string productKey)
        {
            try
            {
                using (LicensingEngine lic = new LicensingEngine())
                {
                    lic.AddProductKey(productKey);
                }

            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex, ExceptionLogLevel.Important);
            }
        }

        /// <summary>
        /// Exposes the shared collection itself, which logons clear and refill in place.
        /// </summary>
        public static ProductKeyCollection ProductKeys
        {
            get { return _productKeys; }
        }

        /// <summary>
        /// Thread entry for scheduled logons; catching everything keeps a failed logon from leaving
        /// an unhandled exception on this background thread.
        /// </summary>
        public static void Logon()
        {
            try
            {
                using (LicensingEngine lic = new LicensingEngine())
                {
                    lic.LoginEx();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex, ExceptionLogLevel.Important);
            }
        }

        private static void LoginEventHandler(object sender, ElapsedEventArgs e)
        {
            // Runs the logon on its own thread, so a slow server call does not hold the timer's
            // thread; each tick starts a new thread even if an earlier one is still running.
            _loginThread = new Thread(Logon);
            _loginThread.Name = "ScheduledLicenceThread";
            _loginThread.Start();

            // 1000 × 60 × 60 = 3,600,000 ms, one hour; setting Interval on a running timer
            // restarts its count, so the next logon comes an hour after this tick.
            _loginTimer.Interval = 1000 * 60 * 60;
        }
	}
}
