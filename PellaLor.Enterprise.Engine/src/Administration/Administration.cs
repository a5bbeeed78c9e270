/*
 * Exposes the engine's administration and web-mail client operations through one remotable object,
 * grouped by area: mail configuration, users, statistics, logs, licensing, installation details,
 * filter and rescan settings, credentials and client message processing. Most methods forward to
 * shared singletons reached through EngineBase.Current, IDataManager.Current, Configuration or a
 * per-group UserGroupConfiguration, and repackage the results into typed DataSets or plain arrays.
 * Methods that change toolbar-related data call MailServer.PrepareToolbar afterwards.
 * GetInstallationDetails, and the per-user filter settings methods that call it, block until mail
 * server integration has completed. The credential methods expect each field encrypted with the
 * public key returned by GetPublicKey and decrypt it through the same Security object.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using Microsoft.Win32;

using PellaLor.Enterprise;
using PellaLor.Enterprise.Administration.Exchange;
using PellaLor.Enterprise.Core;
using PellaLor.Enterprise.Data;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.Filters;
using PellaLor.Enterprise.MailServer;
using PellaLor.Enterprise.Tools;
using PellaLor.Enterprise.UserDirectory;
using PellaLor.Enterprise.Web;
using PellaLor.Enterprise.Web.Text;

namespace PellaLor.Enterprise.Administration
{
    /// <summary>
    /// Holds no instance state, so every instance reads and writes the same shared engine objects.
    /// Deriving from MarshalByRefObject lets remoting clients call it by reference across
    /// application domains.
    /// </summary>
    public class Administration : MarshalByRefObject, IAdminInteraction, IOWAInteraction
    {
        /// <summary>
        /// Section name under which localized texts for this class are looked up; TEXT[0] is the
        /// fallback for text id 0.
        /// </summary>
        protected const string TEXT_SECTION = "AdministrationInterface";
        /// <summary>
        /// Index 0 is the fallback for the prefix that SetUserAccountInfo puts on error messages
        /// when no localized text is found.
        /// </summary>
        protected static readonly string[] TEXT = {
                                                      "An error occured:"
                                                  };


        public Administration()
        {
        }

        #region IAdminInteraction Members

        // Remoting (ignore)

        public virtual bool TestAdministrationConnection()
        {
            // No network round trip is made: the connection counts as working whenever the
            // integrator reports any state other than not integrated.
            return EngineBase.Current.MailServer.Integrator.IntegrationState != INTEGRATION_STATE.SES_TO_EX_NOT_INTEGRATED;
        }

        // GLOBAL SETTINGS (Mail configuration)

        /// <summary>
        ///     Gets all the known domains from the domain manager.
        /// </summary>
        public virtual string[] GetDomains()
        {
            // Returns the directory's own array.
            return (EngineBase.Current.DomainDirectory.Domains);
        }

        public virtual void SetDefaultDomain(string domain)
        {
            // SetUserAccountInfo also calls this after a successful credential check, so changing
            // the service account also moves the default domain to that account's domain.
            EngineBase.Current.DomainDirectory.DefaultDomain = domain;
        }

        public virtual string GetDefaultDomain()
        {
            return (EngineBase.Current.DomainDirectory.DefaultDomain);
        }

        public virtual bool GetDefaultMailboxEnabled()
        {
            // Reads only the filtering flag. SetDefaultMailboxEnabled writes both the filtering
            // and the antivirus flags, so a get after a set returns the value that was set, but
            // this method says nothing about the antivirus default.
            return Configuration.DefaultMailboxFilteringEnabled;
        }

        //Get the subset of users depending on page,pageSize,searchString,sortOrder
        public virtual UserListEx GetUserList(int page, int pageSize, string searchString, string sortString)
        {
            // Builds one page on top of the full list from the parameterless overload.
            // searchString and sortString go to DataTable.Select as its filter and sort
            // expressions, so they follow DataTable expression syntax.
            UserListEx usersEx = new UserListEx();

            // The rows of the full list are filtered and ordered here. The later loop checks
            // IncludeUser again on each row.
            UserList.UserRow[] selectedRows = ((UserList)GetUserList()).User.Select(searchString, sortString) as UserList.UserRow[];
            usersEx.User.BeginLoadData();
            // The total is also the page divisor when pageSize is zero or negative, which puts
            // every user on page 0.
            int count = selectedRows.Length;
            StringBuilder stringBuilder = new StringBuilder(256);
            // i counts only included users, so page positions ignore excluded rows.
            int i = 0;
            int userPage = 0;
            foreach (UserList.UserRow row in selectedRows)
            {
                IUser user = row as IUser;
                if (user.IncludeUser)
                {
                    //calculate the current page                    
                    userPage = i / (pageSize > 0 ? pageSize : count);
                    if (userPage != page)
                    {
                        // Users outside the requested page still get a row. Their id, name,
                        // display name, mailbox and address fields are blank, but the flags, types
                        // and group id are kept, so the caller can count all users and per-flag
                        // totals while only one page carries identity details.
                        usersEx.User.AddUserRow("", "", "", "", user.FilterEnabled, user.ToolbarEnabled, user.AntivirusEnabled, "", user.HideFromAddressList,
                      (int)user.UserType, (int)user.MailboxType, user.UserGroupID, user.AccountDisabled);
                    }
                    else
                    {
                        // The builder is reused for every user, so it is emptied first to keep
                        // addresses from piling up across users.
                        stringBuilder.Length = 0;
                        foreach (string address in user.SMTPAdddresses)
                        {
                            stringBuilder.Append(address);
                            stringBuilder.Append(';');
                        }

                        // A null full name is replaced by an HTML fragment, which means this
                        // column is meant for direct display in a web page.
                        usersEx.User.AddUserRow(
                                user.UniqueID, user.Username,
                                user.Fullname == null ? "<i>[&nbsp;Unknown user&nbsp;]</i>" : user.Fullname,
                                user.MailboxUsername + "@" + user.MailboxDomainName,
                                user.FilterEnabled, user.ToolbarEnabled, user.AntivirusEnabled, stringBuilder.ToString(),
                                user.HideFromAddressList, (int)user.UserType, (int)user.MailboxType, user.UserGroupID, user.AccountDisabled);
                    }
                    i++;
                }
            }

            // EndLoadData turns notifications, index upkeep and constraints back on after
            // BeginLoadData suspended them.
            usersEx.User.EndLoadData();

            // Marks every row unchanged, so a caller that later calls GetChanges sees only its own
            // edits.
            usersEx.AcceptChanges();
            return usersEx;
        }


        public virtual UserListEx GetUserList()
        {
            // Builds the full unpaged list from every user in the directory whose IncludeUser is
            // true. The paged overload starts from this list.
            StringBuilder stringBuilder = new StringBuilder(256);
            UserListEx usersEx = new UserListEx();
            usersEx.User.BeginLoadData();
            IUser[] users = EngineBase.Current.UserDirectory.AllUsers;
            foreach (IUser user in users)
            {
                if (user.IncludeUser)
                {
                    // The shared builder is cleared for each user, so each row's address string
                    // holds only that user's addresses.
                    stringBuilder.Length = 0;
                    foreach (string address in user.SMTPAdddresses)
                    {
                        stringBuilder.Append(address);
                        stringBuilder.Append(';');
                    }

                    usersEx.User.AddUserRow(
                                    user.UniqueID, user.Username,
                                    user.Fullname == null ? "<i>[&nbsp;Unknown user&nbsp;]</i>" : user.Fullname,
                                    user.MailboxUsername + "@" + user.MailboxDomainName,
                                    user.FilterEnabled, user.ToolbarEnabled, user.AntivirusEnabled, stringBuilder.ToString(),
                                    user.HideFromAddressList, (int)user.UserType, (int)user.MailboxType, user.UserGroupID, user.AccountDisabled);
                }
            }

            usersEx.User.EndLoadData();
            // Rows are accepted so they reach the caller in the unchanged state.
            usersEx.AcceptChanges();
            return usersEx;
        }

        public virtual void SetDefaultMailboxEnabled(bool value)
        {
            // One switch drives both defaults: turning mailbox filtering on or off also turns
            // antivirus filtering on or off.
            Configuration.DefaultMailboxFilteringEnabled = value;
            Configuration.DefaultAntivirusFilteringEnabled = value;
        }

        public virtual void SetUserList(UserListEx values)
        {
            // A null DataSet, a missing user table or an empty table is logged at Information
            // level. The method then returns without calling PrepareToolbar.
            if (values == null || values.User == null || values.User.Rows.Count == 0)
            {
                ExceptionManager.PublishMessage("Exiting SetUserList due to null or 0 data", EventLogEntryType.Information);
                return;
            }
            try
            {
                bool filter = false;
                foreach (UserList.UserRow row in values.User.Rows)
                {
                    // Rows with an empty UID are skipped, and so are UIDs the user directory
                    // cannot resolve, so unknown users never cause an error.
                    if (row.UID.Length != 0)
                    {
                        IUser user = EngineBase.Current.UserDirectory.GetUserFromUniqueID(row.UID);
                        if (user != null)
                        {

                            // Only a real change in one of the three flags triggers
                            // SetEnabledStatus. The filter variable records that at least one user
                            // changed, so the user cache is reloaded once after the loop instead
                            // of once per user.
                            if ((row.FilterEnabled != user.FilterEnabled) || (row.ToolbarEnabled != user.ToolbarEnabled) || (row.AntivirusEnabled != user.AntivirusEnabled))
                            {
                                user.SetEnabledStatus(row.FilterEnabled, row.AntivirusEnabled, row.ToolbarEnabled, false);
                                filter = true;
                            }

                            // The row value is cast to short and compared with the user's value as
                            // an int. The user's mailbox type is written only when the two differ.
                            if ((short)row.MailboxType != (int)user.MailboxType)
                            {
                                user.MailboxType = (MAILBOX_TYPE)(short)row.MailboxType;
                            }
                        }
                    }
                }

                if (filter)
                {
                    // The reload happens only when some flag changed. A change to MailboxType
                    // alone does not trigger it.
                    IDataManager.Current.ReloadUserCache();
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and swallowed. Rows after the failing one are not
                // processed, and changes already applied to earlier users stay in place.
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.NORMAL);
            }
            // Runs after every pass through the try block, including one that threw, so the
            // toolbar is rebuilt from whatever state the users ended in.
            EngineBase.Current.MailServer.PrepareToolbar();
        }

        public virtual bool SendTestMail(string uniqueUserID)
        {
            return EngineBase.Current.MailServer.SendTestMail(uniqueUserID);
        }

        // STATISTICS

        public virtual void ClearGlobalStatistics(Int32 userGroupID)
        {
            // Clears the global statistics for one user group. The group id is passed through
            // unchanged.
            Data.Statistics.ClearGlobalStatistics(userGroupID);
        }

        public virtual void ClearGroupStatistics(string groupIdentifier)
        {
            throw new NotImplementedException("Clear not implemented");
        }

        public virtual void ClearUserStatistics(string userIdentifier)
        {
            throw new NotImplementedException("Clear not implemented");
        }

        public virtual PeriodicalStatisticsEx GetGlobalPeriodStatistics(DateTime startDate, DateTime endDate, Int32 userGroupID)
        {
            // Both dates and the group id are passed through unchanged to the statistics store.
            return Data.Statistics.GetPeriodStatistics(startDate, endDate, userGroupID);
        }

        public virtual PeriodicalStatisticsEx GetGroupPeriodStatistics(string groupIdentifier, DateTime startDate, DateTime endDate)
        {
            throw new NotImplementedException("GetGroupPeriodStatistics not implementet");
        }

        public virtual TopListsEx GetTopLists(Int32 count, Int32 userGroupID)
        {
            // The window runs from 30 days before today's local midnight to today's local
            // midnight. Called on the 31st, it starts on the 1st of the same month. count limits
            // how many entries the store returns.
            TopListsEx dsReturn = Data.Statistics.GetPeriodTopStatistics(DateTime.Today.AddDays(-30), DateTime.Today, count, userGroupID);
            IUser user;
            foreach (TopLists.TopStatisticsRow row in dsReturn.TopStatistics)
            {
                // Each row's user id is resolved against the live directory, so names reflect the
                // current directory rather than the stored statistics.
                user = EngineBase.Current.UserDirectory.GetUserFromUniqueID(row.UserUID);
                if (user != null)
                {
                    // Name choice: a non-empty full name wins, an empty or null one falls back to
                    // the username, and a user missing from the directory is shown as "Unknown
                    // user".
                    if (user.Fullname != null && user.Fullname.Length != 0)
                    {
                        row.Fullname = user.Fullname;
                    }
                    else
                    {
                        row.Fullname = user.Username;
                    }
                }
                else
                {
                    row.Fullname = "Unknown user";
                }
            }

            // Accepting here keeps the display names filled in above from showing up as pending
            // changes.
            dsReturn.AcceptChanges();
            return dsReturn;
        }

        public virtual PeriodicalStatisticsEx GetUserPeriodStatistics(string userIdentifier, DateTime startDate, DateTime endDate)
        {
            IUser user = EngineBase.Current.UserDirectory.GetUserFromUniqueID(userIdentifier);

            // An unknown user is queried with group id -1 rather than rejected. Its rows are then
            // labelled "Unknown user" below.
            int userGroupID = (user != null) ? user.UserGroupID : -1;
            PeriodicalStatisticsEx dsReturn = Data.Statistics.GetPeriodUserStatistics(userIdentifier, startDate, endDate, userGroupID);

            if (dsReturn != null)
            {

                // Each row belongs to the same single user, so every row gets the same name,
                // username and address.
                foreach (PeriodicalStatistics.PeriodStatisticsRow row in dsReturn.PeriodStatistics)
                {
                    if (user != null)
                    {
                        row.Fullname = user.Fullname;
                        row.UserName = user.Username;
                        row.Email = user.MailboxUsername + "@" +user.MailboxDomainName;
                    }
                    else
                    {
                        row.Fullname = "Unknown user";
                        row.UserName = "Unknown user";
                        row.Email = "Unknown";
                    }
    }

                // Called only when the store returned a DataSet. A null result is returned as
                // null.
                dsReturn.AcceptChanges();

    }

            return dsReturn;
        }

        public virtual PeriodicalStatisticsEx GetStatisticsConfiguration(Int32 userGroupID)
        {
            // Reads the per-group money-saved settings and returns them as the single row of an
            // otherwise empty statistics DataSet.
            IUserGroupConfiguration uGC = UserGroupConfiguration.GetUserGroupConfiguration(userGroupID);

            PeriodicalStatisticsEx dsReturn = new PeriodicalStatisticsEx();
            dsReturn.StatisticsConfiguration.AddStatisticsConfigurationRow(uGC.MoneySaveRatio, uGC.MoneySavedCurrencySymbol);
            return dsReturn;
        }

        public virtual void SetStatisticsConfiguration(PeriodicalStatisticsEx config, Int32 userGroupID)
        {
            IUserGroupConfiguration uGC = UserGroupConfiguration.GetUserGroupConfiguration(userGroupID);
            // Reads the first row by the column names moneySavedRatio and
            // moneySavedCurrencySymbol. A row-less table throws. Convert.ToSingle throws on DBNull
            // or non-numeric text, while Convert.ToString turns DBNull into an empty string.
            uGC.MoneySaveRatio = Convert.ToSingle(config.StatisticsConfiguration.Rows[0]["moneySavedRatio"]);
            uGC.MoneySavedCurrencySymbol = Convert.ToString(config.StatisticsConfiguration.Rows[0]["moneySavedCurrencySymbol"]);
        }

        // RUNTIME Log
        public virtual DataSet GetRuntimeLog()
        {
            // Returns the runtime log's entries as a DataSet.
            return RuntimeLog.Current.GetLogEntries();
        }

        // ACTIVITY Log
        public virtual ACTIVITY_TYPE GetActivityLogSettings()
        {
            return ActivityLog.GetLogSettings();
        }

        public virtual void SetActivityLogSettings(ACTIVITY_TYPE value)
        {
            // The activity types to record are stored as one ACTIVITY_TYPE value.
            ActivityLog.SetLogSettings(value);
        }

        public virtual DataSet GetActivityLog(DateTime date)
        {
            // Returns the activity log kept for the given date.
            return ActivityLog.GetActivityLog(date);
        }

      public virtual DataSet GetActivityLogFileList()
        {
            return ActivityLog.GetActivityLogFileList();
        }

        // LICENSE
        public virtual string AddProductKey(string newProductKey, int productKeyType)
        {
            try
            {
                // The key type arrives as an int and is cast to PRODUCTKEY_TYPE without a range
                // check.
                return License.AddNewProductKey(newProductKey, (PRODUCTKEY_TYPE)productKeyType);
            }
            catch (Exception ex)
            {
                // Any exception is turned into its message and returned in place of the normal
                // result, so remoting callers always get a string and never an exception from this
                // method.
                return ex.Message;
            }

        }

        public virtual ProductKeys GetProductKeys()
        {
            ProductKeys rds = new ProductKeys();
            rds.ProductKey.BeginLoadData();

            // Builds one row per stored key, with its start and end dates, its data as an Int64
            // and its type as an Int32.
            foreach (ProductKey product in License.GetProductKeys())
            {
                // A key that already has a hyphen is kept as is. Otherwise hyphens are inserted at
                // 5, 11, 17 and 23, and each position counts the hyphens inserted before it, so
                // "AAAAABBBBBCCCCCDDDDDEEEEE" becomes "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE". A key needs
                // at least 20 characters, or the last Insert throws.
                rds.ProductKey.AddProductKeyRow((product.Key.IndexOf("-") > -1) ? product.Key : product.Key.Insert(5, "-").Insert(11, "-").Insert(17, "-").Insert(23, "-")
                                              , product.StartDate, product.EndDate, Convert.ToInt64(product.KeyData), Convert.ToInt32(product.Type));
            }

            rds.ProductKey.EndLoadData();
            rds.AcceptChanges();
            return rds;
        }

        // INSTALLATION INFORMATION

      public virtual InstallationDetailsEx GetInstallationDetails()
        {
            InstallationDetailsEx values = new InstallationDetailsEx();
            // Blocks until mail server integration is done, so the integration rows below reflect
            // a finished state. Any caller of this method, including GetUserSettings and
            // SetUserSettings, waits too.
            EngineBase.Current.MailServer.Integrator.WaitForIntegrationCompleted();

            // The operating system key may be missing. Its name and version columns are then empty
            // strings.
            RegistryKey rkOSType = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");

            // Versions use all four parts, for example 1.2.3.4. The mail server product name is a
            // fixed string, not read from the system.
            values.Installation.AddInstallationRow(Configuration.Identity, Configuration.MachineKey,
                                                   Assembly.GetExecutingAssembly().GetName().Version.ToString(4),
                                                   Configuration.InstallationPath,
                                                   rkOSType == null ? "" : rkOSType.GetValue("ProductName", "") as string, 
                                                   rkOSType == null ? "" : rkOSType.GetValue("CurrentVersion", "") as string, 
                                                   // Exchange
                                                   "Microsoft Exchange Server", Configuration.ExchangeVersionNumber, 
                                                   // Core & SEM
                                                   Configuration.CoreVersion, Configuration.SEMVersion, 
                                                   // VIRUSfighter
                                                   Configuration.VIRUSfighterVersion, Configuration.VIRUSfighterDefinitions,
                                                   Configuration.OWAVersion,
                Configuration.Is64Bit ? true : false, Configuration.InstallationBlocked, Configuration.VIRUSfighterPreventonUseState);

            // The operating system key is closed once its two values have been copied into the
            // row.
            if (rkOSType != null)
            {
                rkOSType.Close();
                rkOSType = null;
            }

            // Get core module sofware
            using (Configuration.ConfigurationSection registryKey = Configuration.GetSection(@"Software\PellaLor\Enterprise\Settings", true, false))
            {
                // Product name and version fall back to the shown defaults when the settings
                // section has no value. The mail server and user directory modules each add their
                // full name, assembly version and description.
                values.Product.AddProductRow(
                                              registryKey.GetString("Name", "PellaLor"), 
                                              registryKey.GetString("Version", ""),

                    ((IModule)EngineBase.Current.MailServer).ModuleFullName,
                    Assembly.GetAssembly(EngineBase.Current.MailServer.GetType()).GetName().Version.ToString(4),
                    ((IModule)EngineBase.Current.MailServer).ModuleDescription,

                    ((IModule)EngineBase.Current.UserDirectory).ModuleFullName,
                    Assembly.GetAssembly(EngineBase.Current.UserDirectory.GetType()).GetName().Version.ToString(4),
                    ((IModule)EngineBase.Current.UserDirectory).ModuleDescription);
            }

            // Registration data comes straight from Configuration. SetInstallationDetails writes
            // back three of these four fields; the customer id is not written back.
            values.Registration.AddRegistrationRow(Configuration.Company, Configuration.Contact, Configuration.Email,
                                                   Configuration.CustomerId);

            // Get affiliates (if any)
            string affiliateBuyLink = Configuration.AffiliateBuyLink;
            // The affiliate row is added only when a buy link exists, so the Affiliate table is
            // empty otherwise.
            if (affiliateBuyLink != null)
            {
                values.Affiliate.AddAffiliateRow(Configuration.AffiliateProviderName,
                                                affiliateBuyLink,
                                                 Configuration.AffiliateID);
            }

            // Get Consultant Details (if any)
            using (Configuration.ConfigurationSection registryKey = Configuration.GetSection(@"Software\PellaLor\Installation\Partner", true, false))
            {
                // A consultant row is added only when ConsultantID is non-empty. The other
                // consultant values default to empty strings.
                if (registryKey.GetString("ConsultantID", "") != "")
                {
                    values.Consultant.AddConsultantRow(
                                                       registryKey.GetString("Consultant", ""),
                                                        registryKey.GetString("ConsultantContact", ""),
                                                        registryKey.GetString("ConsultantEmail", ""),
                                                        registryKey.GetString("ConsultantID", ""));

                }
            }


            #region Get SPAM Filters

            IFilterManager spamFilterManager
                = FilterManagerFactory.GetFilterManager(FilterManagerType.SPAMfilterManager);

            // Filters are listed in processing order, so row order here matches the order in which
            // the engine runs them.
            foreach (Guid filterKey in spamFilterManager.FilterProcessingOrder)
            {
                // A temporary instance is needed to read each filter's metadata. It is handed back
                // to the manager right after its row is written.
                ISPAMfilter spamFilter = spamFilterManager.NewInstanceOf(filterKey) as ISPAMfilter;
                // The GUID uses the "d" format, 32 hex digits grouped with hyphens. The assembly
                // Location is the full path of the file the filter was loaded from.
                values.Filter.AddFilterRow(
                                              spamFilter.ModuleFullName,
                    Assembly.GetAssembly(spamFilter.GetType()).GetName().Version.ToString(4),
                    spamFilter.ModuleDescription,
                    spamFilter.ModuleGUID.ToString("d"),
                    Assembly.GetAssembly(spamFilter.GetType()).Location,
                                              spamFilter.FilterAdmin,
                    spamFilter.FilterHide,
                    spamFilter.DefaultFilterOrder,
                    spamFilter.Is64BitCompatible,
                                              spamFilter.FilterUserAdmin);
                spamFilterManager.ReleaseInstanceOf(filterKey, spamFilter);
            }
            #endregion

            #region Get Platform Integration Information.
            // MailServer integration information.
            DataSet sinkRegistrations = EngineBase.Current.MailServer.Integrator.SinkRegistrations;
            // With no sink data, both the Integration and the GhostRegistration tables stay empty.
            if (sinkRegistrations != null)
            {
                DataTable table;


                // Columns are read by position: 0 is the resource name and 1 to 4 are integer
                // status codes for the four sink kinds.
                table = sinkRegistrations.Tables["SinkIntegrations"];
                foreach (DataRow row in table.Rows)
                {
                    string resourceName;
                    string sinkSMTPStatus;
                    string sinkOnArrivalStatus;
                    string sinkMDaemonStatus;
                    string transportSinkStatus;

                    resourceName = Convert.ToString(row[0]);
                    sinkSMTPStatus = "";
                    sinkOnArrivalStatus = "";
                    sinkMDaemonStatus = "";
                    transportSinkStatus = "";

                    // Status codes map the same way for all four columns: -1 gives an empty
                    // string, 0 "Integration disabled", 1 "Integrated" and 2 "Not integrated". Any
                    // other code leaves the empty string set above.
                    switch (Convert.ToInt32(row[1]))
                    {
                        case -1:
                            sinkSMTPStatus = "";
                            break;
                        case 0:
                            sinkSMTPStatus = "Integration disabled";
                            break;
                        case 1:
                            sinkSMTPStatus = "Integrated";
                            break;
                        case 2:
                            sinkSMTPStatus = "Not integrated";
                            break;
                    }

                    switch (Convert.ToInt32(row[2]))
                    {
                        case -1:
                            sinkOnArrivalStatus = "";
                            break;
                        case 0:
                            sinkOnArrivalStatus = "Integration disabled";
                            break;
                        case 1:
                            sinkOnArrivalStatus = "Integrated";
                            break;
                        case 2:
                            sinkOnArrivalStatus = "Not integrated";
                            break;
                    }

                    switch (Convert.ToInt32(row[3]))
                    {
                        case -1:
                            sinkMDaemonStatus = "";
                            break;
                        case 0:
                            sinkMDaemonStatus = "Integration disabled";
                            break;
                        case 1:
                            sinkMDaemonStatus = "Integrated";
                            break;
                        case 2:
                            sinkMDaemonStatus = "Not integrated";
                            break;
                    }

                    switch (Convert.ToInt32(row[4]))
                    {
                        case -1:
                            transportSinkStatus = "";
                            break;
                        case 0:
                            transportSinkStatus = "Integration disabled";
                            break;
                        case 1:
                            transportSinkStatus = "Integrated";
                            break;
                        case 2:
                            transportSinkStatus = "Not integrated";
                            break;
                    }

                    values.Integration.AddIntegrationRow(resourceName, sinkSMTPStatus, sinkOnArrivalStatus,
                        sinkMDaemonStatus, transportSinkStatus);
                }

                // MailServer ghost registrations, if any.
                table = sinkRegistrations.Tables["GhostRegistraions"];

                // Ghost registrations are read from the table name as spelled on the line above,
                // and only their first column is copied.
                foreach (DataRow row in table.Rows)
                {
                    values.GhostRegistration.AddGhostRegistrationRow(Convert.ToString(row[0]));
                }
            }
            #endregion
            
            // Marks every table unchanged before the DataSet goes to the caller.
            values.AcceptChanges();
            return values;
        }

        public virtual void SetInstallationDetails(InstallationDetailsEx dsValue)
        {
            // Only the first Registration row is used. A DataSet without one throws.
            InstallationDetails.RegistrationRow row = (InstallationDetails.RegistrationRow)dsValue.Registration.Rows[0];

            Configuration.Company = row.Company;
            Configuration.Contact = row.Contact;
            Configuration.Email = row.Email;
            // Called once, after all three values are assigned.
            Configuration.AcceptChanges();
        }

        /// <summary>
        /// The incoming DataSet is not read.
        /// </summary>
        public virtual void RemoveGhostRegistrations(DataSet dsGhostRegistrations)
        {
        }

        public virtual void SetPreventionUseState(Int32 newState)
        {
            // Stores the new state as given, without checking its range.
            Configuration.VIRUSfighterPreventonUseState = newState;
        }


        // ERROR Log
        public virtual void GetErrorLogSettings(out EXCEPTION_LOG_TYPE type, out EXCEPTION_LOG_LEVEL level)
        {
            // Both settings come back through out parameters in a single call.
            ExceptionManager.GetLogSettings(out type, out level);
        }

        public virtual void SetErrorLogSettings(EXCEPTION_LOG_TYPE type, EXCEPTION_LOG_LEVEL level)
        {
            ExceptionManager.SetLogSettings(type, level);
        }

        public virtual DataSet GetErrorLog(DateTime date)
        {
            // Returns the exception log kept for the given date.
            return ExceptionManager.GetExceptionLog(date);
        }

      public virtual DataSet GetErrorLogFileList()
        {
            return ExceptionManager.GetExceptionLogFileList();
        }

        public virtual EXCEPTION_LOG_LEVEL GetErrorLevel()
        {
            // Returns the level a problem must reach before it is published.
            return ExceptionManager.GetLogLevelSettings();
        }

        public virtual void SetErrorLevel(EXCEPTION_LOG_LEVEL publishIf)
        {
            ExceptionManager.SetLogLevelSettings(publishIf);
        }

        // CORE Log
        public virtual DataSet GetCoreLogSettings()
        {
            // The core log settings travel as a DataSet in both directions.
            return CoreLogManager.Current.GetSettings();

        }

        public virtual void SetCoreLogSettings(DataSet ds)
        {
            CoreLogManager.Current.SetSettings(ds);
        }

        public virtual DataSet GetCoreLog(DateTime date)
        {
            // Returns the core log kept for the given date.
            return CoreLogManager.GetCoreLog(date);
        }

      public virtual DataSet GetCoreLogFileList()
        {
          return CoreLogManager.GetCoreLogFileList();
        }


        // FILTERING SETTINGS
        public virtual DataSet GetFilterSettings(string filterGUID, Int32 userGroupID)
        {
            // Filter settings are keyed by the filter GUID string and the user group. The engine
            // resolves both.
            return EngineBase.Current.GetFilterSettings(filterGUID, userGroupID);
        }

        public virtual void SetFilterSettings(string filterGUID, Int32 userGroupID, DataSet value)
        {
            EngineBase.Current.SetFilterSettings(filterGUID, userGroupID, value);
        }

        public virtual void SetFilterOrdering(string[] filterGUIDs)
        {
            // The array order becomes the new processing order, which GetInstallationDetails later
            // reports.
            EngineBase.Current.SetFilterOrdering(filterGUIDs);
        }

        // POST SPAM PROCESSING
        public virtual DataSet GetPostProcessing(Int32 userGroupID)
        {
            // Post-processing rules are kept per user group.
            return UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).GetPostProcessing();
        }

        public virtual void SetPostProcessing(DataSet value, Int32 userGroupID)
        {
            UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).SetPostProcessing(value);
        }

        // USER SETTINGS
        public virtual DataSet GetUserSettings(string userUniqueId)
        {
            // Builds a "Filters" table that lists each filter's GUID and name, plus one
            // Property/Value table per filter named after its GUID. Two filters therefore give
            // three tables.
            DataSet retval = new DataSet("UserSettings");
            // Fetches the full installation details only to learn the filter list, so this call
            // also waits for integration and rereads the registry.
            DataSet mailServerDetails = GetInstallationDetails();
            if (mailServerDetails.Tables["Filter"] != null)
            {
                DataTable tableList = retval.Tables.Add("Filters");
                tableList.BeginInit();
                tableList.Columns.Add("FilterGUID");
                tableList.Columns.Add("FilterName");
                tableList.EndInit();

                tableList.BeginLoadData();

                foreach (DataRow row in mailServerDetails.Tables["Filter"].Rows)
                {
                    tableList.Rows.Add(new object[] { row["FilterGUID"], row["FilterName"] });

                    // The table is named after the filter's GUID string, which is how callers find
                    // one filter's settings.
                    DataTable tableFilter = retval.Tables.Add(row["FilterGUID"].ToString());
                    tableFilter.BeginInit();
                    tableFilter.Columns.Add("Property");
                    tableFilter.Columns.Add("Value");
                    tableFilter.EndInit();

                    tableFilter.BeginLoadData();
                    StringDictionary settings =
                                IDataManager.Current.GetUserSettings(userUniqueId, row["FilterGUID"].ToString());
                    // StringDictionary stores its keys in lowercase, so property names come out
                    // lowercased, in hash order rather than the order they were stored.
                    foreach (DictionaryEntry pair in settings)
                    {
                        tableFilter.Rows.Add(new object[] { pair.Key, pair.Value });
                    }
                    tableFilter.EndLoadData();

                    tableFilter.AcceptChanges();
                }
                tableList.EndLoadData();
                tableList.AcceptChanges();
            }
            retval.AcceptChanges();

            return (retval);
        }

        public virtual void SetUserSettings(string userUniqueID, DataSet userFilterSettings)
        {
            // Nothing happens when either argument is null.
            if (null != userFilterSettings &&
                null != userUniqueID
                )
            {
                // Uses the same filter list as GetUserSettings, so the two methods read and write
                // the same set of filters.
                DataSet mailServerDetails = GetInstallationDetails();

                if (mailServerDetails.Tables["Filter"] != null)
                {
                    foreach (DataRow row in mailServerDetails.Tables["Filter"].Rows)
                    {
                        string filterGUID = row["FilterGUID"].ToString();

                        // Pulls out the part of the caller's DataSet that belongs to this filter
                        // GUID.
                        StringDictionary settings
                            = SPAMfilterUserAdmin.GetUserSettingsFromDataSet(filterGUID,
                                                                             userFilterSettings);

                        // A null result from the extraction is skipped by the overload's null
                        // checks, so nothing is written for that filter.
                        SetUserSettings(userUniqueID, filterGUID, settings);
                    }
                }
            }
        }


        public virtual void SetUserSettings(string userUniqueID, string filterGUID, StringDictionary userFilterSettings)
        {
            // The write happens only when all three arguments are non-null. Otherwise the call
            // does nothing.
            if (null != userUniqueID &&
                null != filterGUID &&
                null != userFilterSettings
                )
            {
                IDataManager.Current.SetUserSettings(userUniqueID, filterGUID, userFilterSettings);
            }
        }

        /// <summary>
        ///     This method record the reseller email address and the consultant contact details
        ///     into the registry. This information is subsequently used for all the pages that 
        ///     are accessed using that Exchange organization. This method applies only to hosted
        ///     implementations.
        /// </summary>
        /// <param name="resellerEmail">
        ///     The well known email address for the hosting service provider. This
        ///     email address is used to fetch the advertising url when accessing a page
        ///     within HostedMail.
        /// </param>
        /// <param name="consultantName">
        ///     The name of the consultant.
        /// </param>
        /// <param name="consultantEmail">
        ///     The email of the consultant.
        /// </param>
        public virtual void AssignPartnerInfo(string resellerEmail, string consultantName, string consultantEmail)
        {
            // Passes the three values unchanged to the license component.
            License.AssignPartnerInfo(resellerEmail, consultantName, consultantEmail);
        }

        /// <summary>
        ///     This method removes the partner info from registry. This method must be called
        ///     when the reseller able to change to a different hosting service level.
        /// </summary>
        public virtual void UnAssignPartnerInfo()
        {
            // Takes no arguments and forwards the removal to the license component.
            License.UnAssignPartnerInfo();
        }

        /// <returns>
        ///     The dataset contains exactly one datarow containing the data.
        ///     The columns supported are:
        ///     Enabled (boolean) - whether or not rescan is enabled.
        ///     UseAlternate (boolean) - Whether or not alternate rescan should be used.
        ///     Interval (integer) - The interval between rescans in minutes
        ///     AutoDelete (boolean) - whether or not auto delete is enabled.
        ///     AutoDeleteCount (integer) - the watermark for auto delete in percent.
        /// </returns>
        public virtual DataSet GetRescanOptions()
        {
            // Builds one row that starts at fixed defaults and is then overwritten by whatever
            // matching properties the mail server reports.
            DataSet ds = new DataSet("Rescan options");
            ds.BeginInit();
            {
                DataTable dt = ds.Tables.Add();
                dt.BeginInit();
                {
                    dt.Columns.Add("Enabled", typeof(bool));
                    dt.Columns.Add("UseAlternate", typeof(bool));
                    dt.Columns.Add("Interval", typeof(int));
                    dt.Columns.Add("AutoDelete", typeof(bool));
                    dt.Columns.Add("AutoDeleteCount", typeof(int));
                }
                dt.EndInit();

                dt.BeginLoadData();
                // Defaults: disabled, no alternate, 60 minutes, no auto delete, 10 percent. Any
                // property the mail server does not report keeps its default.
                dt.Rows.Add(new object[] { false, false, 60, false, 10 });

                // Only the first table of the mail server settings is read. Its rows are
                // PropertyName/Value pairs.
                DataSet dsSettings = ((IConfigurable)EngineBase.Current.MailServer).GetSettings();
                foreach (DataRow row in dsSettings.Tables[0].Rows)
                {
                    // Names are lowercased and trimmed before matching, so "TI" and " ti " both
                    // set Interval. Unknown names are ignored.
                    switch (row["PropertyName"].ToString().ToLower().Trim())
                    {
                        case "tdisabled":
                            // The stored flag means disabled, so it is inverted: TDisabled true
                            // gives Enabled false.
                            dt.Rows[0]["Enabled"] = !Convert.ToBoolean(row["Value"]);
                            break;

                        case "talternate":
                            dt.Rows[0]["UseAlternate"] = Convert.ToBoolean(row["Value"]);
                            break;

                        case "ti":
                            dt.Rows[0]["Interval"] = Convert.ToInt32(row["Value"]);
                            break;

                        case "autodelete":
                            dt.Rows[0]["AutoDelete"] = Convert.ToBoolean(row["Value"]);
                            break;

                        case "autodeletecount":
                            dt.Rows[0]["AutoDeleteCount"] = Convert.ToInt32(row["Value"]);
                            break;
                    }
                }
                dt.EndLoadData();
            }
            ds.EndInit();
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// Updates the Value of the first row whose PropertyName matches, or adds a new row. The
        /// new row's values go in column order, so the table's first two columns must be the name
        /// and the value.
        /// </summary>
        private void SetProperty(ref DataTable dt, string propertyName, object propertyValue)
        {
            // The name is placed in single quotes inside a DataTable.Select filter. The callers
            // pass fixed names that contain no quotes.
            DataRow[] rows = dt.Select("PropertyName='" + propertyName + "'");
            if (rows.Length > 0)
            {
                rows[0]["Value"] = propertyValue;
            }
            else
            {
                dt.Rows.Add(new object[] { propertyName, propertyValue });
            }
        }

        /// <summary>
        ///     Sets the Rescan Options
        /// </summary>
        /// <param name="options">
        ///     The dataset must contain a table with one row.
        ///     The columns used are:
        ///     Enabled (boolean) - whether or not rescan is enabled.
        ///     UseAlternate (boolean) - Whether or not alternate rescan should be used.
        ///     Interval (integer) - The interval between rescans in minutes
        ///     AutoDelete (boolean) - whether or not auto delete is enabled.
        ///     AutoDeleteCount (integer) - the watermark for auto delete in percent.
        /// </param>
        public virtual void SetRescanOptions(DataSet options)
        {
            // A null DataSet, a null first table or an empty table leaves the settings untouched.
            if (options == null || options.Tables[0] == null || options.Tables[0].Rows.Count == 0)
            {
                return;
            }
            // The current settings are read first, so only the five rescan properties change and
            // every other mail server property passes through as it is.
            DataSet ds = ((IConfigurable)EngineBase.Current.MailServer).GetSettings();
            DataTable dt = ds.Tables[0];

            // Enabled is inverted into TDisabled, the reverse of GetRescanOptions. The unboxing
            // casts need exactly bool and int, so a table shaped like GetRescanOptions' output
            // works, but an Int64 column would throw InvalidCastException.
            SetProperty(ref dt, "TDisabled", !(bool)options.Tables[0].Rows[0]["Enabled"]);
            SetProperty(ref dt, "TAlternate", (bool)options.Tables[0].Rows[0]["UseAlternate"]);
            SetProperty(ref dt, "TI", (int)options.Tables[0].Rows[0]["Interval"]);
            SetProperty(ref dt, "AutoDelete", (bool)options.Tables[0].Rows[0]["AutoDelete"]);
            SetProperty(ref dt, "AutoDeleteCount", (int)options.Tables[0].Rows[0]["AutoDeleteCount"]);

            // Pending edits are accepted before the whole DataSet is handed back to the mail
            // server.
            dt.AcceptChanges();
            ((IConfigurable)EngineBase.Current.MailServer).SetSettings(ds);
        }

        /// <summary>
        ///     Gets the public folder settings from the registry.
        /// </summary>
        /// <returns>
        ///     The dataset contains exactly one datarow containing the data.
        ///     The columns supported are:
        ///     Enabled (boolean) - whether or not public folder scanning is enabled.         
        /// </returns>
        public virtual DataSet GetPublicFoldersOptions()
        {
            // Builds a one-row, one-column DataSet from the module's registry section.
            DataSet ds = new DataSet("PublicFolders");
            ds.BeginInit();
            {
                DataTable dt = ds.Tables.Add();
                dt.BeginInit();
                {
                    dt.Columns.Add("Enabled", typeof(bool));                
                }
                dt.EndInit();

                dt.BeginLoadData();
                    using (Configuration.ConfigurationSection rkModule = Configuration.GetSection(@"Software\PellaLor\Enterprise\Modules\MSExchange", true, false))
                    {
                        // PDisabled defaults to true, so a missing value reports public folder
                        // scanning as disabled. The value is inverted into Enabled.
                        dt.Rows.Add(new object[] { !rkModule.GetBoolean("PDisabled", true) });    
                    }
                dt.EndLoadData();
            }
            ds.EndInit();
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        ///     Sets the Public Folder Options
        /// </summary>
        /// <param name="options">
        ///     The dataset must contain a table with one row.
        ///     The columns used are:
        ///     Enabled (boolean) - whether or not public folder scanning is enabled.         
        /// </param>
        public virtual void SetPublicFoldersOptions(DataSet options)
        {
            // Same guard as SetRescanOptions: missing or empty input changes nothing.
            if (options == null || options.Tables[0] == null || options.Tables[0].Rows.Count == 0)
            {
                return;
            }
            
            using (Configuration.ConfigurationSection rkModule = Configuration.GetSection(@"Software\PellaLor\Enterprise\Modules\MSExchange", false, false))
            {
                // Enabled is inverted into PDisabled, and AcceptChanges runs inside the using
                // block, so the write is committed before the section is disposed.
                rkModule.SetBoolean("PDisabled", !((bool)options.Tables[0].Rows[0]["Enabled"]));
                rkModule.AcceptChanges();
            }
        }

        public virtual DataSet GetMailServerSettings()
        {
            // Returns the mail server's full settings DataSet, the same one the rescan methods
            // read and edit.
            return ((IConfigurable)EngineBase.Current.MailServer).GetSettings();
        }

        public virtual void SetMailServerSettings(DataSet ds)
        {
            ((IConfigurable)EngineBase.Current.MailServer).SetSettings(ds);
        }

        public virtual string MailServerRescanStatus()
        {
            // Returns the mail server's rescan status text as reported.
            return EngineBase.Current.MailServer.RescanStatus;
        }


        public virtual void MailServerStartRescan()
        {
            // This overload takes no user list.
            EngineBase.Current.MailServer.StartRescan();
        }

        public virtual void MailServerStartRescan(string[] userIDs, bool doScanAll)
        {
            // Passes the user ids and the doScanAll flag unchanged to the mail server.
            EngineBase.Current.MailServer.StartRescan(userIDs, doScanAll);
        }

        #region Toolbar Stuff

        public virtual DataSet GetSinkRegistrations()
        {
            // Waits for integration first, like GetInstallationDetails, so the registrations
            // returned are final.
            EngineBase.Current.MailServer.Integrator.WaitForIntegrationCompleted();
            return EngineBase.Current.MailServer.Integrator.SinkRegistrations;
        }

        public virtual byte[] GetSEMToolbarImage(Int32 userGroupID)
        {
            // Toolbar images are stored per user group as raw bytes.
            return UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).GetSEMToolbarImage();
        }

        public virtual void SetSEMToolbarImage(byte[] data, Int32 userGroupID)
        {
            UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).SetSEMToolbarImage(data);
            // The toolbar is rebuilt at once, so the new image is used without waiting for another
            // change.
            EngineBase.Current.MailServer.PrepareToolbar();
        }

        public virtual DataSet GetSEMToolbarSettings(Int32 userGroupID)
        {
            // Returns one row with three string columns. SetSEMToolbarSettings reads them back by
            // position 0 to 2, so the column order must stay.
            DataSet retval = new DataSet();
            DataTable toolbarSettings = retval.Tables.Add("ToolbarSettings");

            toolbarSettings.BeginInit();
            toolbarSettings.Columns.Add("ToolbarImageUrl", Type.GetType("System.String"));
            toolbarSettings.Columns.Add("ToolbarMessage", Type.GetType("System.String"));
            toolbarSettings.Columns.Add("ToolbarMessageUrl", Type.GetType("System.String"));
            toolbarSettings.EndInit();

            toolbarSettings.BeginLoadData();

            // Values come from the group's configuration.
            IUserGroupConfiguration uGC = UserGroupConfiguration.GetUserGroupConfiguration(userGroupID);

            DataRow row = toolbarSettings.NewRow();
            row[0] = uGC.ToolbarImageUrl;
            row[1] = uGC.ToolbarMessage;
            row[2] = uGC.ToolbarMessageUrl;

            toolbarSettings.Rows.Add(row);
            toolbarSettings.EndLoadData();

            toolbarSettings.AcceptChanges();

            return retval;
        }

        public virtual void SetSEMToolbarSettings(DataSet newSettings, Int32 userGroupID)
        {
            // No DataSet, no table or no rows means nothing is changed and the toolbar is not
            // rebuilt.
            if (newSettings == null || newSettings.Tables.Count == 0 || newSettings.Tables[0].Rows.Count == 0)
            {
                return;
            }
            
            DataRow row = newSettings.Tables[0].Rows[0];

            IUserGroupConfiguration uGC = UserGroupConfiguration.GetUserGroupConfiguration(userGroupID);
            // Convert.ToString turns DBNull into an empty string, so a null cell clears the
            // setting instead of throwing.
            uGC.ToolbarImageUrl = Convert.ToString(row[0]);
            uGC.ToolbarMessage = Convert.ToString(row[1]);
            uGC.ToolbarMessageUrl = Convert.ToString(row[2]);
            // The toolbar is rebuilt after all three values are stored.
            EngineBase.Current.MailServer.PrepareToolbar();
        }
        #endregion

        #region UserDirectory
        public virtual DataSet GetUserDirectorySettings()
        {
            // The user directory module's settings are returned as it reports them.
            return ((IConfigurable)EngineBase.Current.UserDirectory).GetSettings();
        }

        public virtual void SetUserDirectorySettings(DataSet ds)
        {
            ((IConfigurable)EngineBase.Current.UserDirectory).SetSettings(ds);
        }
        #endregion UserDirectory

        #region DataManager
        public virtual DataSet GetDataManagerSettings()
        {
            // The data manager's own settings are separate from the settings of each data provider
            // below.
            return IDataManager.Current.GetManagerSettings();
        }

        public virtual void SetDataManagerSettings(DataSet pDataManagerSettings)
        {
            IDataManager.Current.SetManagerSettings(pDataManagerSettings);
        }

        public virtual DataSet GetDataProviderSettings(string pDataProviderGuid)
        {
            // Each data provider is addressed by a GUID string.
            return IDataManager.Current.GetProviderSettings(pDataProviderGuid);
        }

        public virtual void SetDataProviderSettings(string pDataProviderGuid, DataSet pSettings)
        {
            IDataManager.Current.SetProviderSettings(pDataProviderGuid, pSettings);
        }

        #endregion DataManager

        #region MailServer
        public virtual DataSet GetEngineSettings()
        {
            // Returns the engine's own settings through its IConfigurable interface.
            return ((IConfigurable)EngineBase.Current).GetSettings();
        }

        public virtual void SetEngineSettings(DataSet pNewSettings)
        {
            ((IConfigurable)EngineBase.Current).SetSettings(pNewSettings);
        }

        public virtual void RestartService()
        {
            // Asks the engine to restart its service.
            EngineBase.Current.RestartService();
        }

        #endregion

        #region UpdateEngine
        public virtual DataSet GetUpdateSettings()
        {
            // The update engine's settings are read and written through IConfigurable, like the
            // other modules.
            return ((IConfigurable)EngineBase.Current.UpdateEngine).GetSettings();
        }

        public virtual void SetUpdateSettings(DataSet newSettings)
        {
            ((IConfigurable)EngineBase.Current.UpdateEngine).SetSettings(newSettings);
        }

        public virtual DataSet CheckForUpdate(UpdateProductTypeEnum updateProductType, int languageLCID)
        {
            // The language is given as a Windows LCID.
            return EngineBase.Current.UpdateEngine.CheckForUpdates(updateProductType, languageLCID);
        }

      public virtual void Update(UpdateProductTypeEnum updateProductType, UpdateTypeEnum updateType, int languageLCID, bool async)
        {
        // The async flag is forwarded unchanged, so whether this call returns before the update
        // ends depends on the update engine.
        EngineBase.Current.UpdateEngine.Update(updateProductType, updateType, languageLCID, async);
        }

        public virtual void RemoveOWA()
        {
            // This call goes to the engine, while InstallOWA goes to the update engine.
            EngineBase.Current.RemoveOWA();
        }

        public virtual string GetUpdateStatus()
        {
            // Returns the update engine's status text.
            return EngineBase.Current.UpdateEngine.UpdateStatus;
        }

      public virtual void ConfigureCOM()
        {
          EngineBase.Current.UpdateEngine.ConfigureCOM();
        }

        public virtual void InstallOWA()
        {
            EngineBase.Current.UpdateEngine.InstallOWA();
        }

        #endregion
        #region ActiveDirectory
        /// <param name="userAccountInfo">
        /// All of the elements of this dataset must be sent as asymmetrically encrypted values.
        /// </param>
        public virtual bool ValidateCredentials(DataSet userAccountInfo, bool encrypted)
        {
            // Starts as false. Only the encrypted path can change it, so an unencrypted request
            // always fails validation.
            bool returnValue = false;

            try
            {
                if (encrypted)
                {
                    ISecurity security = EngineBase.Current.Security;
                    // Reads the first row of the first table: column 0 is the username, 1 the
                    // password and 2 the domain. A missing row or a failed decryption is caught
                    // below and reported as false.
                    DataTable param = userAccountInfo.Tables[0];
                    DataRow row = param.Rows[0];

                    string username = security.AsymmetricDecryptString(row[0].ToString());
                    string password = security.AsymmetricDecryptString(row[1].ToString());
                    string domain = security.AsymmetricDecryptString(row[2].ToString());

                    returnValue = EngineBase.Current.UserDirectory.ValidateCredentials(username, password, domain);
                }
            }
            catch (Exception)
            {
                returnValue = false;
            }
            return returnValue;
        }

        public virtual ADGroupList GetActiveDirectoryGroups()
        {
            // One row per group in the directory, each with its access flags.
            ADGroupList rtnVal = new ADGroupList();
            rtnVal.Group.BeginLoadData();

            IGroup[] all = EngineBase.Current.GroupDirectory.AllGroups;
            foreach (IGroup group in all)
            {
                rtnVal.Group.AddGroupRow(group.UniqueID, group.Name, group.AdministrationAccess, group.AllwaysAllow, group.Group, group.Domain);
            }

            rtnVal.Group.EndLoadData();
            rtnVal.AcceptChanges();

            return rtnVal;
        }

        public virtual void SetActiveDirectoryGroups(ADGroupList groups)
        {
            IGroupDirectory directory = EngineBase.Current.GroupDirectory;
            ArrayList changedGroups = new ArrayList();

            // Input rows are matched to directory groups by UID. Rows with unknown UIDs are
            // dropped, and only the two access flags are copied onto each matched group.
            foreach (ADGroupList.GroupRow group in groups.Group.Rows)
            {
                IGroup rtnGroup = directory.GetGroupFromUniqueID(group.UID);
                if (rtnGroup != null)
                {
                    rtnGroup.AllwaysAllow = group.AllwaysAllow;
                    rtnGroup.AdministrationAccess = group.AdministrationAccess;
                    changedGroups.Add(rtnGroup);
                }
            }

            // The array assigned holds only the matched groups, in input order.
            directory.AllGroups = changedGroups.ToArray(typeof(IGroup)) as IGroup[];
        }

        #endregion

        #region Security
        public virtual string[] GetPublicKey()
        {
            // The exponent and the modulus are sent as hex strings, exponent first, so a client
            // can rebuild the public key and encrypt the fields the credential methods expect.
            RSAParameters publ = EngineBase.Current.Security.PublicKey;
            string[] rv = new string[2];
            rv[0] = CommonFunc.ConvertBytesToHexString(publ.Exponent);
            rv[1] = CommonFunc.ConvertBytesToHexString(publ.Modulus);

            return rv;
        }

        public virtual DataSet GetUserAccountInfo(string symmetricPassword)
        {
            // The stored credentials come back with each field encrypted asymmetrically and are
            // decrypted field by field before the DataSet is returned.
            DataSet returnValue = IDataManager.Current.GetUserAccountCredentials();
            // The password leaves the service only when the caller supplies a non-empty symmetric
            // password. With a null or empty one, the password column is blanked.
            if (symmetricPassword != null && symmetricPassword.Length > 0)
            {
                ISecurity security = EngineBase.Current.Security;
                DataTable param = returnValue.Tables[0];
                DataRow row = param.Rows[0];
                row.BeginEdit();
                row[0] = security.AsymmetricDecryptString(row[0].ToString());
                // The password leaves encrypted with the caller's symmetric password.
                row[1] = security.SymmetricEncryptString(security.AsymmetricDecryptString(row[1].ToString()), symmetricPassword);
                row[2] = security.AsymmetricDecryptString(row[2].ToString());
                row.EndEdit();
                // The row is accepted so the returned DataSet carries no pending edits.
                row.AcceptChanges();
            }
            else
            {
                ISecurity security = EngineBase.Current.Security;
                DataTable param = returnValue.Tables[0];
                DataRow row = param.Rows[0];

                row.BeginEdit();
                    row[0] = security.AsymmetricDecryptString(row[0].ToString());
                    // Only the username and domain are returned in plain text on this path.
                    row[1] = "";
                    row[2] = security.AsymmetricDecryptString(row[2].ToString());
                row.EndEdit();
                row.AcceptChanges();
            }
            return returnValue;
    }


        /// <param name="userAccountInfo">
        /// All of the elements of this dataset must be sent as asymmetrically encrypted values.
        /// </param>
        public virtual string SetUserAccountInfo(DataSet userAccountInfo, bool encrypted)
        {
            // On the encrypted path the new credentials are decrypted, then validated against the
            // directory, and stored only if valid. An unencrypted request changes nothing and
            // returns an empty string.
            try
            {
                if (encrypted)
                {
                    ISecurity security = EngineBase.Current.Security;
                    DataTable param = userAccountInfo.Tables[0];
                    DataRow row = param.Rows[0];

                    string username = security.AsymmetricDecryptString(row[0].ToString());
                    string password = security.AsymmetricDecryptString(row[1].ToString());
                    string domain = security.AsymmetricDecryptString(row[2].ToString());

                    // If the stored credentials cannot be read or decrypted, the exception goes to
                    // the catch below before anything is changed.
                    DataSet oldAccountInfo = IDataManager.Current.GetUserAccountCredentials();
                    DataTable oldTable = oldAccountInfo.Tables[0];
                    DataRow oldRow = oldTable.Rows[0];

                    string oldUsername = security.AsymmetricDecryptString(oldRow[0].ToString());
                    string oldPassword = security.AsymmetricDecryptString(oldRow[1].ToString());
                    string oldDomain = security.AsymmetricDecryptString(oldRow[2].ToString());

                    // Validate Credentials
                    if (EngineBase.Current.UserDirectory.ValidateCredentials(username, password, domain))
                    {
                        // Encryption is done on the client side
                        IDataManager.Current.SetUserAccountCredentials(row[0].ToString(), row[1].ToString(), row[2].ToString());
                        // The default domain follows the new account's domain.
                        SetDefaultDomain(domain);

                        // The WebDAV credentials are set from the decrypted plain-text values.
                        EngineBase.Current.UserDirectory.SetWebDAVCredentials(domain, username, password);

                        // Success returns the marker string "SEM_Restart" instead of an empty
                        // string, and callers can match on it.
                        return "SEM_Restart";
                    }

                    // Failed validation is published at FATAL level, and its message goes back to
                    // the caller. Nothing is stored.
                    Exception value = new Exception("Failed to validate credentials");
                    ExceptionManager.Publish(value, EXCEPTION_LOG_LEVEL.FATAL);
                    return value.Message;
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex);
                // Returns the localized prefix for text id 0, or TEXT[0] when none is found, then
                // a space and the exception message.
                return TextResourceBase.GetText(TextResourceBase.DEFAULT_LANGUAGE, TEXT_SECTION, 0, TEXT[0]) + " " + ex.Message;
            }
            // Reached only when encrypted is false.
            return "";
        }

        public virtual ADMINISTRATION_STATUS GetWebAdministrationStatus(string username)
        {
            // The administration status is looked up by username alone.
            return EngineBase.Current.UserDirectory.GetAdministrationStatus(username);
        }

        #endregion
        #region Logon
        /// <param name="userAccountInfo">
        /// All of the elements of this dataset must be sent as asymmetrically encrypted values.
        /// </param>
        public virtual LogonUserInformation LogonUser(DataSet userAccountInfo, bool encrypted)
        {
            // null means the request was not encrypted, the logon failed, or decryption or lookup
            // threw.
            LogonUserInformation rv = null;
            try
            {
                if (encrypted)
                {
                    ISecurity security = EngineBase.Current.Security;
                    DataTable param = userAccountInfo.Tables[0];
                    DataRow row = param.Rows[0];

                    string username = security.AsymmetricDecryptString(row[0].ToString());
                    string password = security.AsymmetricDecryptString(row[1].ToString());
                    string domain = security.AsymmetricDecryptString(row[2].ToString());

                    // Expects the same field layout as ValidateCredentials: username, password and
                    // domain in columns 0 to 2.
                    rv = EngineBase.Current.UserDirectory.LogonUser(username, password, domain);
                }
            }
            catch (Exception)
            {
                rv = null;
            }
            return rv;
        }

        #endregion Logon

        #region Notifications
        public virtual NotificationList GetNotificationSettings()
        {
            // Notification settings are read from and written to the shared Notifier.
            return Notifier.Current.GetSettings();
        }

        public virtual void SetNotificationSettings(NotificationList notificationList)
        {
            Notifier.Current.SetSettings(notificationList);
        }

        #endregion Notifications

        public virtual void ClearCache()
        {
            ((ICaching)EngineBase.Current).ClearCache();
        }

        public virtual int GetDefaultLanguage(int userGroupID)
        {
            // The default language is stored per user group as an int.
            return UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).DefaultLanguage;
        }

        public virtual void SetDefaultLanguage(int langID, int userGroupID)
        {
            UserGroupConfiguration.GetUserGroupConfiguration(userGroupID).DefaultLanguage = langID;
        }

        /// <summary>
        ///     Searches in all namespaces for the current sections and subsections,
        ///     and returns the property (key) and value pairs.
        ///     A key can appear multiple times.
        /// </summary>
        /// <returns>
        ///     A two-dimensional string array where the array has a form of [rows][2] and
        ///     the index 0 always represents the property name (key) and 1 represents the
        ///     text value.
        /// </returns>
        public virtual string[,] GetAllText()
        {
            // The array is sized from the dictionary count, so it holds exactly one row per key.
            // StringDictionary stores keys in lowercase, so the returned names are lowercase and
            // in hash order.
            StringDictionary stringText = TextResourceBase.GetAllText();
            string[,] returnVal = new string[stringText.Count, 2];

            int row = 0;

            foreach (string key in stringText.Keys)
            {
                // Column 0 holds the key and column 1 its text, as the summary describes.
                returnVal[row, 0] = key;
                returnVal[row, 1] = stringText[key];
                row += 1;
            }

            return returnVal;
        }

        /// <summary>
        ///     Gets the PellaLor folder email list.
        /// </summary>
        public virtual UserEmailListEx GetPellaLorFolderEmailList(string userID)
        {
            // Returns the list of emails for the user as the mail server reports it.
            return EngineBase.Current.MailServer.GetPellaLorFolderEmailList(userID);
        }

        public virtual string[] GetEmailContents(string href)
        {
            // The href is passed as given, and the mail server returns the email contents as a
            // string array.
            return EngineBase.Current.MailServer.GetEmailContents(href);
        }

        public virtual void CreateClientMessage(string body, string uniqueUserID)
        {
            // An unknown user id makes this method do nothing and report nothing.
            IUser user = EngineBase.Current.UserDirectory.GetUserFromUniqueID(uniqueUserID);
            if (user  != null)
            {
                // The subject is a fixed marker followed by a new GUID in "D" format, so every
                // client message gets a different subject.
                string subject = "SF{542B1694-52FE-457d-AE04-28119274CAB6}" + Guid.NewGuid().ToString("D");
                EngineBase.Current.MailServer.CreateClientMessage(subject, body, user);
            }
        }

        public virtual bool IsHostedExchange()
        {
            bool value = false;
            try
            {
                // Any exception reading the hosted flag is treated as not hosted.
                value = Configuration.IsHosted;
            }
            catch (Exception)
            {
                value = false;
            }
            return value;

        }

        public virtual UserGroupListEx GetUserGroups()
        {
            return EngineBase.Current.UserGroupDirectory.GetUserGroups();
        }

        public virtual void SetUserGroups(UserGroupListEx ds)
        {
            EngineBase.Current.UserGroupDirectory.SetUserGroups(ds);
        }

        public virtual DataSet GetSuperUserAccountInfo(string symmetricPasswordstring)
        {
            return null;
        }

        public virtual string SetSuperUserAccountInfo(DataSet userAccountInfo, bool encrypted)
        {
            return null;
        }

        #endregion

        #region IOWAInteraction Members
        public virtual byte GetOWAInterfaceVersion()
        {
            // Reports the OWA interface version as the constant 2.
            return 2;
        }

        public virtual bool CheckFilterEnabled(string username, string domain)
        {
            IUser user = EngineBase.Current.UserDirectory.GetUserFromUsername(username);
            // The user must exist, be included and have filtering enabled. In hosted mode the user
            // must also belong to a group other than -1. In non-hosted mode, group -1 is allowed.
            return null != user
                   && user.IncludeUser
                   && user.FilterEnabled
                   && (!Configuration.IsHosted
                       || (Configuration.IsHosted && !(user.UserGroupID == -1))
                      );
        }

        public virtual bool ProcessOWAMessages(string username, string domain, string filter, string[] messageIDs)
        {
            // Uses the same subject scheme as CreateClientMessage and handles the IDs as version
            // 2007 message IDs.
            string subject = "SF{542B1694-52FE-457d-AE04-28119274CAB6}" + Guid.NewGuid().ToString("D");
            
            return ProcessOWAMessages(username, domain, filter, subject, messageIDs, 2007);
        }

        /// <param name="owaVersion">2007 or 12</param>
        public virtual bool ProcessOWAMessages(string username, string domain, string filter, string subject, string[] messageData, int owaVersion)
        {
            // a return value of false signifies that the process could return require a later retry of the process.

            bool result = false;

            // Same eligibility rules as CheckFilterEnabled. An ineligible user makes the method
            // return false without creating a message.
            IUser user = EngineBase.Current.UserDirectory.GetUserFromUsername(username);
            if ( null != user 
                 && user.IncludeUser
                 && user.FilterEnabled
                 && (!Configuration.IsHosted
                     || (Configuration.IsHosted && !(user.UserGroupID == -1))
                    )
            )
            {
                // For 2007 the message IDs are first mapped to URIs by the mail server. Any other
                // version number takes the input as hrefs directly.
                string[] messageIDareHrefs = (owaVersion == 2007) 
                    ? EngineBase.Current.MailServer.GetOWAMessageURIs(user, messageData)
                    : messageData;
                // A null mapping result leaves the result false, which the caller reads as a
                // request to retry later.
                if (null != messageIDareHrefs)
                {
                    // we have the filter - process or record for later.
                    result = true;
                    // An empty list still returns true but creates no message.
                    if (messageIDareHrefs.Length > 0)
                    {
                        // we have something to do
                        StringBuilder buf = new StringBuilder(256);
                        // The body is the filter name on the first line and one href per line
                        // after it, each ending in CRLF. Filter "spam" with hrefs h1 and h2 gives
                        // "spam\r\nh1\r\nh2\r\n".
                        buf.Append(filter);
                        buf.Append("\r\n");

                        foreach (string href in messageIDareHrefs)
                        {
                            buf.Append(href);
                            buf.Append("\r\n");
                        }

                        // The instruction travels to the engine as a message in the user's own
                        // mailbox, marked by its subject.
                        EngineBase.Current.MailServer.CreateClientMessage(subject, buf.ToString(), user);
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
