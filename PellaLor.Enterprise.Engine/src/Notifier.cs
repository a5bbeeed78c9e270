/*
 * Sends scheduled notification emails for each user group: daily, weekly and monthly statistics,
 * available product updates, collected warning messages and a latest-news digest. Recipient
 * settings are read from the data manager into an in-memory list of entities, each pairing an
 * email address, a set of notification type flags and a user group, and GetEntities filters that
 * list for every sender. A single daily timer, scheduled from registry hour and minute values,
 * calls NotifierCallback, which runs the checks and senders in a fixed order and then rebuilds the
 * timer. SyncObject guards both singleton creation and settings reloads, while the entity list has
 * its own lock. Mails are built from embedded HTML templates by placeholder replacement and sent
 * one recipient at a time through the inherited SendRaw.
 */
namespace PellaLor.Enterprise
{
    #region using...
    using System;
    using System.Drawing;
    using System.Data;
    using System.Text;
    using System.Security.Principal;
    using System.Security.Cryptography.X509Certificates;
    using System.IO.Ports;
    using System.Collections;
    using System.Collections.Specialized;
    using System.ServiceProcess;
    using System.Threading;
    using System.Text.RegularExpressions;
    using System.Runtime.InteropServices;
    using System.Web.Services.Protocols;
    using System.Net.Sockets;
    using Microsoft.Win32;
    using PellaLor.Enterprise.Collections;
    using PellaLor.Enterprise.Configuration;
    using PellaLor.Enterprise.Data;
    using PellaLor.Enterprise.Diagnostics;
    using PellaLor.Enterprise.Filters;
    using PellaLor.Enterprise.Notification;
    using PellaLor.Enterprise.Resources;
    using PellaLor.Enterprise.Tools;
    using PellaLor.Enterprise.Tools.IO;
    using PellaLor.Enterprise.Web;
    using PellaLor.Enterprise.Web.Controls;
    using PellaLor.Enterprise.Web.Controls.Statistics;
    using PellaLor.Enterprise.Web.Mail;
    using PellaLor.Enterprise.Web.Text;
    #endregion

    /// <summary>
    /// Notifier class
    /// </summary>
	public class Notifier : SMTP, IDisposable, ICaching
	{
        #region Constants
        /// <summary>
        /// TEXT entries - resource translation
        /// </summary>
        protected static readonly string[] TEXT = {
                                                      "PellaLor Exchange Module",
                                                      "SEM: Update available",
                                                      "PellaLor Exchange Module - Update information",
                                                      "Version:",
                                                      "Description:",
                                                      "Release history:",
                                                      "Read",
                                                      "Update available for Core",
                                                      "SEM: Daily Statistics",
                                                      "SEM: Weekly Statistics",
                                                      "SEM: Monthly Statistics",
                                                      "Blocked",
                                                      "Processed",
                                                      "Ignored",
                                                      "Time saved",
                                                      "Ratio",
                                                      "statistics",
                                                      "Period's",
                                                      "SEM: Important Infomation",
                                                      "PellaLor Exchange Module - Important Information",
                                                      "Company:",
                                                      "Contact:",
                                                      "Email:",
                                                      "PellaLor Exchange Module - Statistics for {0} - {1}",
                                                      "Update available for OWA Toolbar",
                                                      "SEM: Latest News",
                                                      "PellaLor Exchange Module - Latest News",
                                                      "Money saved"
                                                  };
        /// <summary>
        /// Section name passed with every text lookup in this class; each lookup also passes an
        /// index together with the TEXT entry at that same index (for example 25 with the news
        /// subject, 18 with the important-information subject), so TEXT entries must keep their
        /// positions.
        /// </summary>
        protected const string TEXT_SECTION = "Notifier";
        #endregion

        #region Private members
        /// <summary>
        /// Emails are sent from this user - can not be defined by user
        /// </summary>
        private const string _emailFromAddress = "no-reply@notifier.example";
		#endregion

		#region Protected members
		/// <summary>
		/// Single shared instance, created lazily by Current under SyncObject; nothing in this
		/// class sets it back to null, so the same object is returned for the life of the process.
		/// </summary>
		protected static Notifier _instance = null;

		/// <summary>
		/// Set by Dispose(bool) on both the explicit and the finalizer path; the public Dispose
		/// checks it so that timer cleanup and SuppressFinalize happen only once.
		/// </summary>
		protected bool _disposed = false;

        #region Timer issues
		/// <summary>
		/// Hour and minute of the daily trigger. LoadSettings overwrites them from the registry
		/// values UpdateHour and UpdateMinute, falling back to 23 and 55; a new value only takes
		/// effect when ResetTimer next builds a timer.
		/// </summary>
		private int _updateHour = 23;
		/// <summary>
		/// No range check is made on either value here; both go straight into the TaskTimer
		/// constructor.
		/// </summary>
		private int _updateMinute = 55;

		/// <summary>
		/// Defines statistics mail sending
		/// </summary>
		protected TaskTimer	_timerNotifier = null;
		#endregion

		#region Entity management
		/// <summary>
		/// Synchronization object for instance retrieval
		/// </summary>
		private static readonly object 	SyncObject = new object();
		/// <summary>
		/// Datasource of registered entities
		/// </summary>
		ArrayList						_notificationEntities = ArrayList.Synchronized(new ArrayList());
		#endregion
		#endregion

        #region Constructors and destructors
		/// <summary>
		/// Constructor
		/// </summary>
		private Notifier()
        {
			// Load all configuration settings, don't start timers
			LoadSettings(false);
		}


		/// <summary>
		/// Destructor
		/// </summary>
		~Notifier()
		{
			// The finalizer path passes false, so it only marks the instance disposed and leaves
			// the timer object alone, following the usual dispose pattern in which other managed
			// objects may already have been finalized.
			Dispose(false);
		}
        #endregion

        #region Properties
		/// <summary>
		/// The trailing separator lets callers append a file name directly, as with graph.jpg in
		/// SendStatisticMail; this folder is also handed to MailHelper.PrepareHtmlBody for every
		/// mail.
		/// </summary>
		public string ImageFilePath { get { return Configuration.InstallationPath + "\\Images\\"; } }
        #endregion

        #region Static publics (singleton management)
        /// <summary>
        /// Gets the one and only instance of the Notifier object.
        /// </summary>
        /// <value>The one and only instance of the Notifier object.</value>
        public static Notifier Current
        {
            get
            {
                // The null check and the construction sit inside one lock, so two threads cannot
                // both create an instance. The constructor calls LoadSettings, which locks
                // SyncObject again; Monitor locks are reentrant for the same thread, so this does
                // not deadlock, but other threads asking for Current wait until that first load
                // has finished.
                lock (SyncObject)
                {
                    if (_instance == null)
                    {
                        _instance = new Notifier();
                    }
                }
                // Read outside the lock; once assigned, the field is not changed again in this
                // class, so every later caller gets the same object.
                return _instance;
            }
        }
        #endregion

        #region Public members
		/// <summary>
		/// Start only schedules the timer. The constructor loaded settings with reset off, so until
		/// Start, SetSettings or ClearCache creates a timer, no notification fires.
		/// </summary>
		public void Start()
		{
            try
            {
                // Calling Start again does not add timers: ResetTimer disposes any existing timer
                // before creating the new one.
                ResetTimers();
            }
            catch (Exception ex)
            {
                // A failure while creating the timer is published and swallowed, so callers of
                // Start never receive the exception.
                ExceptionManager.Publish(ex);
            }
        }


		/// <summary>
		/// Disposes the timer and nulls the field through StopTimer; loaded recipients and
		/// NotificationManager.Enabled are left as they are, and a later Start schedules again.
		/// </summary>
		public void Stop()
		{
            if (_timerNotifier != null)
            {
                // Stop timers
                try
                {
                    StopTimer(ref _timerNotifier);
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
            }
		}


		/// <summary>
		/// Gets the settings.
		/// </summary>
		/// <returns></returns>
		public NotificationList GetSettings()
		{
			// Builds a fresh typed list straight from the data store on each call rather than from
			// the cached _notificationEntities, so it shows stored data even before the next
			// reload.
			NotificationList notificationList = new NotificationList();
			// BeginLoadData suspends constraint checks and index updates during the bulk add;
			// EndLoadData turns them back on and AcceptChanges marks every row unchanged, so the
			// caller receives a list with no pending edits.
			notificationList.NotificationEntity.BeginLoadData();

			DataSet dataSet = IDataManager.Current.GetNotificationEntities();
			DataTable table = dataSet.Tables[0];
            foreach (DataRow row in table.Rows)
            {
                // Column 0 holds the email address, column 1 the type flags and column 2 the user
                // group ID. The flags are read as a 16-bit value, the same width GetEntities uses
                // when it compares them.
                NOTIFICATION_TYPE notificationType = (NOTIFICATION_TYPE)Convert.ToUInt16(row[1]);
                // Each flag is tested with (value & flag) == flag, so a stored value holding
                // STAT_DAILY and NEWS_INFO yields statDaily and newsInfo true and the other four
                // false.
                bool statDaily = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.STAT_DAILY) == (ushort)NOTIFICATION_TYPE.STAT_DAILY);
                bool statWeekly = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.STAT_WEEKLY) == (ushort)NOTIFICATION_TYPE.STAT_WEEKLY);
                bool statMonthly = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.STAT_MONTHLY) == (ushort)NOTIFICATION_TYPE.STAT_MONTHLY);
                bool updateAvailable = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.UPDATE_AVAILABLE) == (ushort)NOTIFICATION_TYPE.UPDATE_AVAILABLE);
				bool exceptionInfo = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.EXCEPTION_INFO) == (ushort)NOTIFICATION_TYPE.EXCEPTION_INFO);
				bool newsInfo = (((ushort)notificationType & (ushort)NOTIFICATION_TYPE.NEWS_INFO) == (ushort)NOTIFICATION_TYPE.NEWS_INFO);
				// Arguments follow the order email, six flags, user group ID, the same fields
				// SetSettings reads back from each row's properties.
				notificationList.NotificationEntity.AddNotificationEntityRow(row[0].ToString(), statDaily, statWeekly, statMonthly, updateAvailable, exceptionInfo, newsInfo, Convert.ToInt32(row[2]));
			}
			notificationList.NotificationEntity.EndLoadData();
			notificationList.NotificationEntity.AcceptChanges();

			return notificationList;
		}


		/// <summary>
		/// Sets the settings.
		/// </summary>
		/// <param name="notificationList">The notification list.</param>
		public void SetSettings(NotificationList notificationList)
		{
            // Store settings
            DataSet dataSet = new DataSet();
			// The table name and its three columns (Email, Settings, userGroupID) are what
			// SetNotificationEntities receives; their positions match the email, flags and user
			// group order that GetSettings and LoadSettings read back.
			DataTable table = dataSet.Tables.Add("NotificationSettings");
			table.BeginInit();
			table.Columns.Add("Email", System.Type.GetType("System.String"));
			table.Columns.Add("Settings", System.Type.GetType("System.Int32"));
			table.Columns.Add("userGroupID", System.Type.GetType("System.Int32"));
			table.EndInit();

			table.BeginLoadData();
			foreach (NotificationList.NotificationEntityRow row in notificationList.NotificationEntity.Rows)
			{
				// Rebuilds the flag value from the six booleans, the reverse of the decoding in
				// GetSettings; a row with every option cleared is stored with the value 0.
				NOTIFICATION_TYPE notificationType = 0;
				if (row.statDaily)
				{
					notificationType |= NOTIFICATION_TYPE.STAT_DAILY;
				}
				if (row.statWeekly)
				{
					notificationType |= NOTIFICATION_TYPE.STAT_WEEKLY;
				}
				if (row.statMonthly)
				{
					notificationType |= NOTIFICATION_TYPE.STAT_MONTHLY;
				}
				if (row.updateAvailable)
				{
					notificationType |= NOTIFICATION_TYPE.UPDATE_AVAILABLE;
				}
				if (row.exceptionInfo)
				{
                    notificationType |= NOTIFICATION_TYPE.EXCEPTION_INFO;
				}
				if (row.newsInfo)
				{
                    notificationType |= NOTIFICATION_TYPE.NEWS_INFO;
				}

                DataRow dataRow = table.NewRow();
				dataRow[0] = row.email;
                // Stored as Int32 to fit the Settings column, while GetSettings and LoadSettings
                // convert it back with Convert.ToUInt16.
                dataRow[1] = Convert.ToInt32(notificationType);
				dataRow[2] = row.userGroupID;
				table.Rows.Add(dataRow);
			}
			table.EndLoadData();
			table.AcceptChanges();
			// The whole list goes to the data manager in one call; LoadSettings(true) then
			// refreshes the in-memory list, recreates the timer and recomputes
			// NotificationManager.Enabled, so changes take effect without a restart.
			IDataManager.Current.SetNotificationEntities(dataSet);

			// Load setting and reset timers
			LoadSettings(true);
		}
        #endregion

        #region Protected members
        /// <summary>
        /// Loads the settings from the configuration eveery time the server boots.
        /// </summary>
        protected void LoadSettings(bool reset)
        {
            // Shares SyncObject with the Current getter, so a reload never overlaps first
            // creation; the constructor's call re-enters this lock on the same thread.
            lock (SyncObject)
            {
                // Any exception is published and swallowed. One thrown before the entity list is
                // cleared keeps the previous list; one thrown while reading entities after Clear
                // leaves the list empty or partly filled until the next successful reload.
                try
                {
                    // Load configuration
                    base.LoadSettings();

                    // Get update hour/minute
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, false);
                    // A present key still falls back to 23 or 55 for a missing value through
                    // GetValue's default argument. Convert.ToInt32 accepts either a DWORD or a
                    // numeric string value.
                    if (regKey != null)
                    {
                        _updateHour = Convert.ToInt32(regKey.GetValue("UpdateHour", 23));
                        _updateMinute = Convert.ToInt32(regKey.GetValue("UpdateMinute", 55));
                        regKey.Close();
                    }
                    else
                    {
                        // Defaults are reapplied on every reload, so removing the registry key
                        // returns the schedule to 23:55 at the next timer reset.
                        _updateHour = 23;
                        _updateMinute = 55;
                    }

                    // NotificationEntities
                    lock (_notificationEntities.SyncRoot)
                    {
                        // Clearing and refilling happen under the list's SyncRoot, the same lock
                        // GetEntities takes, so a sender never reads a half-built list.
                        _notificationEntities.Clear();
                        DataTable dataTable = IDataManager.Current.GetNotificationEntities().Tables[0];
                        foreach (DataRow row in dataTable.Rows)
                        {
                            // Each stored row becomes one entity. An address registered for
                            // several groups appears once per group, and an address stored twice
                            // for one group ends up twice in that group's delivery list and is
                            // mailed twice.
                            _notificationEntities.Add(
                                new NotificationEntity(row[0].ToString(), (NOTIFICATION_TYPE)Convert.ToUInt16(row[1]), Convert.ToInt32(row[2])));
                        }
                    }

                    // Need to recreate timers
                    if (reset)
                    {
                        // Stop timers
                        ResetTimers();

                        // Get email addresses
                        NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.EXCEPTION_INFO };
                        // Enabled ends up true only when at least one non-suspended user group has
                        // an EXCEPTION_INFO recipient; with no groups or no such recipients it is
                        // set false. This block runs only on reset, so the constructor's load
                        // leaves Enabled unchanged.
                        UserGroupListEx userGroupList = EngineBase.Current.UserGroupDirectory.GetUserGroups();

                        // Enable notifications through IPC channel if at least one organisation has setup type/email
                        bool enabled = false;
                        // The DataTable filter expression skips suspended groups, the same filter
                        // every sender below applies.
                        foreach (UserGroupList.UserGroupRow userGroupRow in userGroupList.UserGroup.Select("suspended=0"))
                        {
                            enabled |= (GetEntities(type, (int)userGroupRow.userGroupID).Count != 0);
                        }
                        NotificationManager.Enabled = enabled;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
            }
        }


        /// <summary>
        /// Takes the field by reference so the caller's variable is nulled after disposal and later
        /// null checks see that no timer exists; a null timer is ignored.
        /// </summary>
        protected void StopTimer(ref TaskTimer timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }


        /// <summary>
        /// Replaces the single daily timer, with NotifierCallback handling every notification type
        /// in one pass.
        /// </summary>
        protected void ResetTimers()
        {
            NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.STAT_DAILY, NOTIFICATION_TYPE.STAT_WEEKLY, NOTIFICATION_TYPE.STAT_MONTHLY, 
                                                   NOTIFICATION_TYPE.UPDATE_AVAILABLE, NOTIFICATION_TYPE.EXCEPTION_INFO, NOTIFICATION_TYPE.NEWS_INFO };
            ResetTimer(ref _timerNotifier, new TimerCallback(NotifierCallback), type);
        }


        /// <summary>
        /// Any existing timer is disposed first, so the field never holds more than one live timer.
        /// The new one is built from the current _updateHour and _updateMinute, so registry changes
        /// apply only after LoadSettings has run and this method is called again.
        /// </summary>
        protected void ResetTimer(ref TaskTimer timer, TimerCallback handler, NOTIFICATION_TYPE[] types)
        {
            if (timer != null)
            {
                StopTimer(ref timer);
            }

            // Create trigger
            timer = new TaskTimer(TaskTimer.TriggerRecurrence.DAILY, this._updateHour, this._updateMinute, false);
            // The handler is assigned before Start, so the timer has a callback in place from its
            // first trigger.
            timer.Handler = handler;

            // Start the trigger
            timer.Start();
            // A debug entry is logged each time the timer is rebuilt, which includes the end of
            // every callback run.
            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.MERID_NEUTRAL, STATUS_TYPE.DEBUG, "Notifier ResetTimer");
        }



        /// <summary>
        /// Timer callback: runs the daily checks and mails, waits two minutes on the timer's
        /// thread, then replaces the timer through ResetTimers so the next trigger is built from
        /// the current hour and minute settings.
        /// </summary>
        protected void NotifierCallback(object state)
        {
            #region Hard coded notification handling
            // Order matters: OWAIntegrationCheck may queue a message in NotificationManager before
            // SendExceptionMail reads and then resets that message list, so the warning goes out
            // in the same run. Each Send method catches its own exceptions, so one failing sender
            // does not stop the next.
            OWAIntegrationCheck();
            SendStatisticMail();
            SendUpdateAvailableMail();
            SendExceptionMail();
            SendNewsMail();
            UpdateThawteCRL();
            #endregion

            // Sleep 2 min
            Thread.Sleep(120 * 1000);

            // Reset timers
            ResetTimers();
        }


		/// <summary>
		/// Gets the entities.
		/// </summary>
		/// <param name="types">The types.</param>
		/// <param name="userGroupID">The user group ID.</param>
		/// <returns></returns>
		protected Hashtable GetEntities(NOTIFICATION_TYPE[] types, int userGroupID)
		{
			// Maps each requested type that has at least one recipient to a StringCollection of
			// addresses; types without recipients get no key, so Count == 0 means nothing to send.
			// Keys are boxed NOTIFICATION_TYPE values, which compare by value, so callers can
			// index with the enum constant.
			Hashtable result = new Hashtable();
			lock (_notificationEntities.SyncRoot)
			{
				foreach (NotificationEntity entity in _notificationEntities)
				{
					if (entity.UserGroupID == userGroupID)
					{
						for (int i = 0; i != types.Length; i++)
						{
							// An entity matches a requested type when all of that type's bits are
							// set in its flags. Example: an entity holding STAT_DAILY and
							// STAT_MONTHLY, asked for daily, weekly and monthly, lands in the
							// daily and monthly lists only.
							if (((ushort)entity.NotificationType & (ushort)types[i]) == (ushort)types[i])
							{
								// The collection for a type is created on its first match; later
								// matches, duplicate addresses included, are appended in list
								// order.
								StringCollection collection = (StringCollection)result[types[i]];
								if (collection == null)
								{
									collection = new StringCollection();
									result[types[i]] = collection;
								}
								collection.Add(entity.EmailAddress);
							}
						}
					}
				}
			}
			return result;
		}


        /// <summary>
        /// Sends the news mail.
        /// </summary>
        protected void SendNewsMail()
        {
            try
            {
                // The feed is fetched and rendered once per run and reused for every user group;
                // if fetching throws, the outer catch skips news for all groups.
                RssFeed rssFeed = new RssReader().Retrieve(Configuration.LatestNewsRSSUrl);
                string htmlBody = RssReader.CreateHtml(rssFeed, "%Items%",
                                                        "<p><div id=\"%category%\"><div id=\"rssitem\">" +
                                                            "<div id=\"rssitemTitle\">[%category%]&nbsp;&nbsp;<a href=\"%Link%\">%Title%</a>&nbsp;&nbsp;&nbsp;" +
                                                            "%Pubdate%</div>" +
                                                            "<div id=\"rssitemDescription\">%Description%</div>" +
                                                        "</div></div></p>",
                                                        "", DateTime.Now.AddDays(-1)); // No title, show only one day
                // Removes anchors whose href is empty or just '#', keeping their inner text, so
                // items without a real link show plain titles. Example: <a href="#">Title</a>
                // becomes Title, while an anchor with a real URL is left untouched.
                htmlBody = Regex.Replace(htmlBody, @"(?:<a\s*href\s*=\s*\""\#?\"".*?>)(.*?)(?:</a>)", "$1", RegexOptions.Compiled);
                // Category markers produced by the item template become inline images; cid:
                // references point at parts embedded in the mail rather than at web URLs.
                htmlBody = htmlBody.Replace("[Release]", "<img src=\"cid:release.gif\" border=\"0\" alt=\"Release\">");
                htmlBody = htmlBody.Replace("[Beta]", "<img src=\"cid:beta.gif\" border=\"0\" alt=\"Beta\">");
                htmlBody = htmlBody.Replace("[Development]", "<img src=\"cid:development.gif\" border=\"0\" alt=\"Development\">");
                htmlBody = htmlBody.Replace("[Toolbar]", "<img src=\"cid:toolbar.gif\" border=\"0\" alt=\"Toolbar\">");
                htmlBody = htmlBody.Replace("[Bugs]", "<img src=\"cid:bug.gif\" border=\"0\" alt=\"Bugs\">");

                NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.NEWS_INFO };
                UserGroupListEx userGroupList = EngineBase.Current.UserGroupDirectory.GetUserGroups();

                foreach (UserGroupList.UserGroupRow userGroupRow in userGroupList.UserGroup.Select("suspended=0"))
                {
                    Hashtable deliveryList = GetEntities(type, (int)userGroupRow.userGroupID);
                    // An empty rendered body, for example when no item falls within the last day,
                    // means no news mail for any group in this run.
                    if ((deliveryList.Count != 0) &&
                        (htmlBody.Length != 0))
                    {
                        // Read specific user group configuration
                        IUserGroupConfiguration userGroupConfiguration = UserGroupConfiguration.GetUserGroupConfiguration((int)userGroupRow.userGroupID);
                        
                        // Extract html source
                        byte[] htmlTemplate = null;
                        // The template is an embedded assembly resource; if extraction fails the
                        // group is skipped with no log entry.
                        if (ResourceExtractor.ExtractAssemblyResource(@"PellaLor.Enterprise.Resources.Notification.NewsInfoMail.htm", out htmlTemplate))
                        {
                            string company = Configuration.Company;
                            string contact = Configuration.Contact;
                            string email = Configuration.Email;
                            // The title joins the translated product name (TEXT index 0) with the
                            // configured version; the title and the company, contact and email
                            // block are built the same way in every sender.
                            string title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 0, TEXT[0]) + " " + Configuration.SEMVersion;
                            using (IMail mail = new Mail())
                            {
                                mail.AutoGenerateTextBody = false;
                                mail.FromEmail = _emailFromAddress;
                                mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 25, TEXT[25]);
                                // ASCIIEncoding turns every byte above 127 into '?', so templates
                                // must stay pure ASCII to render as written.
                                string htmlSource = (new ASCIIEncoding()).GetString(htmlTemplate);
                                // Each Replace swaps all occurrences in sequence; because
                                // {NEWS_INFO} is replaced last, placeholder-like text inside the
                                // news itself is left as is.
                                htmlSource = htmlSource.Replace("{TITLE}", title);
                                htmlSource = htmlSource.Replace("{HEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 26, TEXT[26]));
                                htmlSource = htmlSource.Replace("{COMPANYHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 20, TEXT[20]));
                                htmlSource = htmlSource.Replace("{CONTACTHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 21, TEXT[21]));
                                htmlSource = htmlSource.Replace("{EMAILHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 22, TEXT[22]));
                                htmlSource = htmlSource.Replace("{COMPANY}", company);
                                htmlSource = htmlSource.Replace("{CONTACT}", contact);
                                htmlSource = htmlSource.Replace("{EMAIL}", email);
                                htmlSource = htmlSource.Replace("{NEWS_INFO}", htmlBody);
                                mail.HtmlBody = htmlSource;
                                // The body is prepared once per group; the same mail object is
                                // then sent to each recipient by changing only ToEmail.
                                MailHelper.PrepareHtmlBody(mail, ImageFilePath);
                                foreach (string recipientEmail in (StringCollection)deliveryList[NOTIFICATION_TYPE.NEWS_INFO])
                                {
                                    // Empty addresses are skipped. A failed send is logged with
                                    // FAULT status and published at INFO level, and the loop moves
                                    // on to the next recipient.
                                    if (recipientEmail.Length != 0)
                                    {
                                        mail.ToEmail = recipientEmail;
                                        try
                                        {
                                            base.SendRaw(mail);
                                            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.DEBUG, string.Format("{0}{1}{2}", "Latest News mail sent to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.NEWS_INFO)));
                                        }
                                        catch (Exception ex)
                                        {
                                            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.FAULT, string.Format("{0}{1}{2}", "Failed to send Latest News email to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.NEWS_INFO)));
                                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception outside a single send, including the feed fetch, is published at
                // INFO level and news is skipped for the remaining groups.
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
            }
        }


		/// <summary>
		/// Sends the exception mail.
		/// </summary>
		protected void SendExceptionMail()
		{
			try
			{
                /// Cheking if license will be expired soon
                ProductKeyCollection productKeys = License.GetProductKeys();
                // License warnings are queued in NotificationManager before the message list is
                // read below, so they are mailed in the same run. A null or empty key collection
                // produces no license message at all.
                if (productKeys != null && productKeys.Count > 0)
                {
                    bool willBeExpired = false;
                    // expired starts true and stays true only if no key passes the
                    // active-and-relevant test below, so keys that are all inactive or of other
                    // types count as expired.
                    bool expired = true;

                    DateTime currentDate = DateTime.Now;
                    DateTime weekOver = DateTime.Now.AddDays(7);

                    foreach (ProductKey product in productKeys)
                    {
                        /// Starting date is checked
                        if (product.StartDate < currentDate && product.EndDate > currentDate)
                        {
                            // && binds tighter than ||, so a mailbox key always counts, while a
                            // VIRUSfighter key counts only when that product is installed.
                            if (product.Type == PRODUCTKEY_TYPE.adMailboxKey || 
                                product.Type == PRODUCTKEY_TYPE.adVIRUSfighterKey && Configuration.VIRUSfighterInstalled)
                            {
                                // A relevant active key that ends within seven days sets the
                                // about-to-expire warning and stops the loop. Example: keys ending
                                // in 60 and then 3 days: the first sets both flags false, the
                                // second sets willBeExpired and breaks, so the warning is
                                // published.
                                if (product.EndDate <= weekOver)
                                {
                                    willBeExpired = true;
                                    expired = false;
                                    break;
                                }
                                else
                                {
                                    willBeExpired = false;
                                    expired = false;
                                }
                            }
                        }
                    }
                    // At most one of the two warnings is published per run.
                    if (expired)
                    {
                        NotificationManager.PublishMessage("WARNING: Your license has expired");
                    }
                    else
                    {
                        if (willBeExpired)
                        {
                            NotificationManager.PublishMessage("WARNING: Your license is about to expire");
                        }
                    }
                }

                NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.EXCEPTION_INFO };
				UserGroupListEx userGroupList = EngineBase.Current.UserGroupDirectory.GetUserGroups();

				// Send email
				foreach (UserGroupList.UserGroupRow userGroupRow in userGroupList.UserGroup.Select("suspended=0"))
				{
					Hashtable deliveryList = GetEntities(type, (int)userGroupRow.userGroupID);
					// The same message list is read for every group, so each group with an
					// EXCEPTION_INFO recipient receives every message collected in this run.
					StringCollection exceptions = NotificationManager.Messages;
					// A group is skipped when it has no recipients or there are no messages.
					if ((deliveryList.Count != 0) &&
						(exceptions.Count != 0))
					{
                        // Read specific user group configuration
                        IUserGroupConfiguration userGroupConfiguration = UserGroupConfiguration.GetUserGroupConfiguration((int)userGroupRow.userGroupID);
						
                        // Extract html source
                        byte[] htmlTemplate = null;
                        if (ResourceExtractor.ExtractAssemblyResource(@"PellaLor.Enterprise.Resources.Notification.ExceptionInfoMail.htm", out htmlTemplate))
                        {
                            string company = Configuration.Company;
                            string contact = Configuration.Contact;
                            string email = Configuration.Email;
                            string title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 0, TEXT[0]) + " " + Configuration.SEMVersion;
                            using (IMail mail = new Mail())
                            {
                                mail.AutoGenerateTextBody = false;
                                mail.FromEmail = _emailFromAddress;
                                mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 18, TEXT[18]);
                                StringBuilder builder = new StringBuilder(2048);
                                foreach (string exception in exceptions)
                                {
                                    builder.Append("<p>");
                                    // Only angle brackets are escaped, so a message such as a<b
                                    // shows literally instead of being read as markup.
                                    builder.Append(exception.Replace("<", "&lt;").Replace(">", "&gt;"));
                                    builder.Append("</p>");
                                }
                                string htmlSource = (new ASCIIEncoding()).GetString(htmlTemplate);
                                htmlSource = htmlSource.Replace("{TITLE}", title);
                                htmlSource = htmlSource.Replace("{HEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 19, TEXT[19]));
                                htmlSource = htmlSource.Replace("{COMPANYHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 20, TEXT[20]));
                                htmlSource = htmlSource.Replace("{CONTACTHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 21, TEXT[21]));
                                htmlSource = htmlSource.Replace("{EMAILHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 22, TEXT[22]));
                                htmlSource = htmlSource.Replace("{COMPANY}", company);
                                htmlSource = htmlSource.Replace("{CONTACT}", contact);
                                htmlSource = htmlSource.Replace("{EMAIL}", email);
                                // Messages are inserted last, so placeholder names that appear
                                // inside a message are not replaced.
                                htmlSource = htmlSource.Replace("{EXCEPTION_INFO}", builder.ToString());
                                mail.HtmlBody = htmlSource;
                                MailHelper.PrepareHtmlBody(mail, ImageFilePath);
                                foreach (string recipientEmail in (StringCollection)deliveryList[NOTIFICATION_TYPE.EXCEPTION_INFO])
                                {
                                    if (recipientEmail.Length != 0)
                                    {
                                        mail.ToEmail = recipientEmail;
                                        try
                                        {
                                            base.SendRaw(mail);
                                            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.DEBUG, string.Format("{0}{1}{2}", "Important Info email sent to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.EXCEPTION_INFO)));
                                        }
                                        catch (Exception ex)
                                        {
                                            ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.FAULT, string.Format("{0}{1}{2}", "Failed to send Important Info email to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.EXCEPTION_INFO)));
                                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
                                        }
                                    }
                                }
                            }
                        }
					}
				}

				// Clear issues
				NotificationManager.Reset();
			}
			catch (Exception ex)
			{
				// An exception before the final Reset leaves the collected messages in place for
				// the next run; otherwise Reset clears them even when no group had recipients or a
				// template failed to load.
				ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
			}
		}


        /// <summary>
        /// Sends the update available mail.
        /// </summary>
        protected void SendUpdateAvailableMail()
        {
            try
            {
                NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.UPDATE_AVAILABLE };
                UserGroupListEx userGroupList = EngineBase.Current.UserGroupDirectory.GetUserGroups();

                // Notify about available updates
                foreach (UserGroupList.UserGroupRow userGroupRow in userGroupList.UserGroup.Select("suspended=0"))
                {
                    Hashtable deliveryList = GetEntities(type, (int)userGroupRow.userGroupID);
                    // Update checks run per group because they use the group's default language;
                    // groups without UPDATE_AVAILABLE recipients cause no check.
                    if (deliveryList.Count != 0)
                    {
                        // Read specific user group configuration
                        IUserGroupConfiguration userGroupConfiguration = UserGroupConfiguration.GetUserGroupConfiguration((int)userGroupRow.userGroupID);

                        DataRow updateCore = null;
                        DataRow updateSEM = null;
						DataRow updateOWA = null;
                        bool newUpdateCore = false;
                        bool newUpdateSEM = false;
						bool newUpdateOWA = false;
                        try
                        {
                            // Only releases flagged for automatic update are considered, and the
                            // first matching row is taken for each of Core, SEM and OWA.
                            DataRow[] rows = EngineBase.Current.UpdateEngine.CheckForUpdates((UpdateProductTypeEnum)UpdateProductType.Core, userGroupConfiguration.DefaultLanguage).Tables[0].Select("AutoUpdate=true AND UpdateType=" + (int)UpdateTypeEnum.Release);
                            updateCore = rows.Length > 0 ? rows[0] : null;
                            rows = EngineBase.Current.UpdateEngine.CheckForUpdates((UpdateProductTypeEnum)UpdateProductType.SEM, userGroupConfiguration.DefaultLanguage).Tables[0].Select("AutoUpdate=true AND UpdateType=" + (int)UpdateTypeEnum.Release);
                            updateSEM = rows.Length > 0 ? rows[0] : null;
							rows = EngineBase.Current.UpdateEngine.CheckForUpdates((UpdateProductTypeEnum)UpdateProductType.OWA, userGroupConfiguration.DefaultLanguage).Tables[0].Select("AutoUpdate=true AND UpdateType=" + (int)UpdateTypeEnum.Release);
							updateOWA = rows.Length > 0 ? rows[0] : null;
                            newUpdateCore = (updateCore != null);
                            newUpdateSEM = (updateSEM != null);
							newUpdateOWA = (updateOWA != null);
                        }
                        catch (Exception ex)
                        {
                            ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
                            // return leaves the whole method, so a failed check for one group also
                            // skips every later group in this run.
                            return; // Can not proceed as info not available
                        }
                        // No mail is built when none of the three products has a matching release.
                        if (newUpdateCore || newUpdateSEM || newUpdateOWA)
                        {
                            // Extract html source
                            byte[] htmlTemplate = null;
                            if (ResourceExtractor.ExtractAssemblyResource(@"PellaLor.Enterprise.Resources.Notification.UpdateAvailableMail.htm", out htmlTemplate))
                            {
                                string company = Configuration.Company;
                                string contact = Configuration.Contact;
                                string email = Configuration.Email;
                                string title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 0, TEXT[0]) + " " + Configuration.SEMVersion;
                                using (IMail mail = new Mail())
                                {
                                    mail.AutoGenerateTextBody = false;
                                    mail.FromEmail = _emailFromAddress;
                                    mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 1, TEXT[1]);
                                    string htmlSource = (new ASCIIEncoding()).GetString(htmlTemplate);
                                    // Format slots: {0} heading, {1} version, {2} description, {3}
                                    // the optional release-history row. Translated labels are
                                    // concatenated into the format string, so a brace in one would
                                    // make String.Format throw.
                                    string itemTemplate = "<table cellpadding=\"0\" cellspacing=\"4\" border=\"0\"><tr><td colspan=\"2\"><font style=\"font: 12px verdana\"><b>{0}</b></font></td></tr>" +
                                                          "<tr><td valign=\"top\"><b>" + TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 3, TEXT[3]) + "</b></td><td>{1}</td></tr>" +
                                                          "<tr><td valign=\"top\"><b>" + TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 4, TEXT[4]) + "</b></td><td>{2}</td></tr>{3}</table>";
                                    // {0} takes the release-history URL; this row is used only
                                    // when that URL is non-empty, otherwise slot {3} receives an
                                    // empty string.
                                    string linkTemplate = "<tr><td valign=\"top\" nowrap><b>" + TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 5, TEXT[5]) + 
                                                            "</b></td><td><a href=\"{0}\" target=\"_new\">[ " + 
                                                            TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 6, TEXT[6]) + 
                                                            " ]</td></tr>";

                                    // Fill in Exchange Module update available
                                    if (newUpdateSEM)
                                    {
                                        string link = (updateSEM["ReleaseHistoryUrl"].ToString().Length != 0) ? String.Format(linkTemplate, updateSEM["ReleaseHistoryUrl"].ToString()) : "";
                                        htmlSource = htmlSource.Replace("{SEM_UPDATEAVAILABLE}",
                                                                        String.Format(itemTemplate, 
                                                                                        TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 1, TEXT[1]),
                                                                                        updateSEM["Version"].ToString(),
                                                                                        updateSEM["Description"].ToString(),
                                                                                        link));
                                    }
                                    else
                                    {
                                        htmlSource = htmlSource.Replace("{SEM_UPDATEAVAILABLE}", "");
                                    }

                                    // Fill in update available
                                    if (newUpdateCore)
                                    {
                                        string link = (updateCore["ReleaseHistoryUrl"].ToString().Length != 0) ? String.Format(linkTemplate, updateCore["ReleaseHistoryUrl"].ToString()) : "";
                                        // The <br><br> separator is added only when an item
                                        // precedes it, and the OWA item below checks both earlier
                                        // items the same way, so the first item shown has no
                                        // leading break.
                                        htmlSource = htmlSource.Replace("{CORE_UPDATEAVAILABLE}", 
                                                                        ((newUpdateSEM) ? "<br><br>" : "") +
                                                                        String.Format(itemTemplate, 
																						TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 7, TEXT[7]),
                                                                                        updateCore["Version"].ToString(),
                                                                                        updateCore["Description"].ToString(),
                                                                                        link));
                                    }
                                    else
                                    {
                                        htmlSource = htmlSource.Replace("{CORE_UPDATEAVAILABLE}", "");
                                    }

									// Fill in update available
									if (newUpdateOWA && Configuration.OWAPluginInstalled)
									{
										string link = (updateOWA["ReleaseHistoryUrl"].ToString().Length != 0) ? String.Format(linkTemplate, updateOWA["ReleaseHistoryUrl"].ToString()) : "";
										htmlSource = htmlSource.Replace("{OWA_UPDATEAVAILABLE}",
																		((newUpdateSEM || newUpdateCore) ? "<br><br>" : "") +
																		String.Format(itemTemplate,
																						TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 24, TEXT[24]),
																						updateOWA["Version"].ToString(),
																						updateOWA["Description"].ToString(),
																						link));
									}
									else
									{
										htmlSource = htmlSource.Replace("{OWA_UPDATEAVAILABLE}", "");
									}

									htmlSource = htmlSource.Replace("{TITLE}", title);
                                    htmlSource = htmlSource.Replace("{HEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 2, TEXT[2]));
                                    htmlSource = htmlSource.Replace("{COMPANYHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 20, TEXT[20]));
                                    htmlSource = htmlSource.Replace("{CONTACTHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 21, TEXT[21]));
                                    htmlSource = htmlSource.Replace("{EMAILHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 22, TEXT[22]));
                                    htmlSource = htmlSource.Replace("{COMPANY}", company);
                                    htmlSource = htmlSource.Replace("{CONTACT}", contact);
                                    htmlSource = htmlSource.Replace("{EMAIL}", email);
                                    mail.HtmlBody = htmlSource;
                                    MailHelper.PrepareHtmlBody(mail, ImageFilePath);
                                    // Same per-recipient loop as the news mail: one prepared body,
                                    // ToEmail changed per address, empty addresses skipped,
                                    // failures logged and published.
                                    foreach (string recipientEmail in (StringCollection)deliveryList[NOTIFICATION_TYPE.UPDATE_AVAILABLE])
                                    {
                                        if (recipientEmail.Length != 0)
                                        {
                                            mail.ToEmail = recipientEmail;
                                            try
                                            {
                                                base.SendRaw(mail);
                                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.DEBUG, string.Format("{0}{1}{2}", "Update Available email sent to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.UPDATE_AVAILABLE)));
                                            }
                                            catch (Exception ex)
                                            {
                                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.FAULT, string.Format("{0}{1}{2}", "Failed to send update available email to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), NOTIFICATION_TYPE.UPDATE_AVAILABLE)));
                                                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
            }
        }


		/// <summary>
		/// Sends the statistic mail.
		/// </summary>
		protected void SendStatisticMail()
		{
			try
			{
				NOTIFICATION_TYPE[] type = { NOTIFICATION_TYPE.STAT_DAILY, NOTIFICATION_TYPE.STAT_WEEKLY, NOTIFICATION_TYPE.STAT_MONTHLY };
				UserGroupListEx userGroupList = EngineBase.Current.UserGroupDirectory.GetUserGroups();
				foreach (UserGroupList.UserGroupRow userGroupRow in userGroupList.UserGroup.Select("suspended=0"))
				{
					// The keys present in deliveryList decide which periods are built for this
					// group; a group with only weekly recipients sends nothing on any day other
					// than the weekly one.
					Hashtable deliveryList = GetEntities(type, (int)userGroupRow.userGroupID);
					if (deliveryList.Count != 0)
					{
						// Read specific user group configuration
						IUserGroupConfiguration userGroupConfiguration = UserGroupConfiguration.GetUserGroupConfiguration((int)userGroupRow.userGroupID);

						// Extract html source
						byte[] htmlTemplate = null;
						if (ResourceExtractor.ExtractAssemblyResource(@"PellaLor.Enterprise.Resources.Notification.StatisticsMail.htm", out htmlTemplate))
						{
							string company = Configuration.Company;
							string contact = Configuration.Contact;
							string email = Configuration.Email;
							string title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 0, TEXT[0]) + " " + Configuration.SEMVersion;
							// User group ID -1 is passed to the statistics calls as int.MinValue;
							// every other ID is passed unchanged.
							int	organisation = (userGroupRow.userGroupID == -1) ? int.MinValue : (int)userGroupRow.userGroupID;
							// All-time statistics for the group are read once and reused for every
							// period mail; they also supply the currency symbol and money-saved
							// ratio for the global table.
							PeriodicalStatistics periodicalStatisticsGlobal = Statistics.GetPeriodStatistics(DateTime.MinValue, DateTime.MaxValue, organisation);
							// Hashtable enumeration order is not defined, so a group's daily,
							// weekly and monthly mails may go out in any order.
							foreach (NOTIFICATION_TYPE notificationType in deliveryList.Keys)
							{
                                using (IMail mail = new Mail())
                                {
                                    mail.AutoGenerateTextBody = false;
                                    mail.FromEmail = _emailFromAddress;

                                    // Set text to mail
                                    string htmlSource = (new ASCIIEncoding()).GetString(htmlTemplate);

                                    // Set period and title
                                    DateTime startDate = DateTime.MinValue;
                                    DateTime endDate = DateTime.MinValue;
                                    // Daily covers midnight today up to midnight tomorrow.
                                    if (notificationType == NOTIFICATION_TYPE.STAT_DAILY)
                                    {
                                        startDate = DateTime.Today;
                                        endDate = startDate.AddDays(1);
                                        mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 8, TEXT[8]);
                                    }
                                    else if (notificationType == NOTIFICATION_TYPE.STAT_WEEKLY)
                                    {
                                        // Weekly mail goes out only when tomorrow is Monday, so
                                        // only on a Sunday run; it covers midnight seven days back
                                        // up to 03:00 today. On other days continue leaves the
                                        // using block and the unused mail is disposed.
                                        if ((DateTime.Today.AddDays(1)).DayOfWeek == DayOfWeek.Monday)
                                        {
                                            startDate = DateTime.Today.AddDays(-7);
                                            endDate = DateTime.Today.AddHours(3);
                                            mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 9, TEXT[9]);
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else if (notificationType == NOTIFICATION_TYPE.STAT_MONTHLY)
                                    {
                                        // Monthly mail goes out only when tomorrow is the first,
                                        // so only on a month's last day; it covers the same day
                                        // one month earlier up to midnight tomorrow. AddMonths
                                        // clamps to a shorter month, so a run on the 31st after a
                                        // 30-day month starts on the 30th.
                                        if ((DateTime.Today.AddDays(1)).Day == 1)
                                        {
                                            startDate = DateTime.Today.AddMonths(-1);
                                            endDate = DateTime.Today.AddDays(1);
                                            mail.Subject = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 10, TEXT[10]);
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    // Statistics for the chosen period feed the graph, the second
                                    // table and every filter table.
                                    PeriodicalStatistics periodicalStatistics = Statistics.GetPeriodStatistics(startDate, endDate, organisation);

                                    string period = startDate.ToShortDateString() + " - " + endDate.ToShortDateString();
                                    // The graph is written as graph.jpg in the image folder,
                                    // replacing any earlier one, so all period mails share one
                                    // file name; the finally block removes it when the method
                                    // ends.
                                    Bitmap bitmap = GraphBitmap.CreateGraph(periodicalStatistics, startDate, endDate, period, userGroupConfiguration.DefaultLanguage, organisation);
                                    FileUtilities.DeleteFile(ImageFilePath + "graph.jpg");
                                    bitmap.Save(ImageFilePath + "graph.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                                    bitmap.Dispose();

                                    htmlSource = htmlSource.Replace("{TITLE}", title);
                                    // The header text (TEXT index 23) is a format string taking
                                    // the start date as {0} and the end date as {1}.
                                    htmlSource = htmlSource.Replace("{HEADER}", String.Format(TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 23, TEXT[23]), startDate.ToShortDateString(), endDate.ToShortDateString()));
                                    htmlSource = htmlSource.Replace("{COMPANYHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 20, TEXT[20]));
                                    htmlSource = htmlSource.Replace("{CONTACTHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 21, TEXT[21]));
                                    htmlSource = htmlSource.Replace("{EMAILHEADER}", TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 22, TEXT[22]));
                                    htmlSource = htmlSource.Replace("{COMPANY}", company);
                                    htmlSource = htmlSource.Replace("{CONTACT}", contact);
                                    htmlSource = htmlSource.Replace("{EMAIL}", email);

                                    // Suffix shown after every table title in this mail.
                                    string titleSuffix = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 16, TEXT[16]);

                                    // Fill in filter statistics
                                    StringBuilder builder = new StringBuilder(1024);
                                    builder.Append("<table cellspacing=\"10\" cellpadding=\"0\" border=\"0\">");
                                    builder.Append("<tr><td>");
                                    // One ListData control is reused for the global table, the
                                    // period table and each filter; only Title, DataSource and the
                                    // money settings change between renders, while TxtTitleAppend
                                    // and LanguageID stay as set here.
                                    ListData control = new ListData();
                                    control.TxtTitleAppend = titleSuffix;
                                    control.Title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 0, "Global"); // Header title
                                    control.LanguageID = userGroupConfiguration.DefaultLanguage;
                                    // Row 0 of the statistics configuration must exist; an empty
                                    // configuration table throws, and the outer catch then stops
                                    // statistics mail for the remaining groups.
                                    control.MoneySavedCurrencySymbol = Convert.ToString(((DataTable)periodicalStatisticsGlobal.StatisticsConfiguration).Rows[0]["moneySavedCurrencySymbol"]);
                                    control.MoneySavedRatio = Convert.ToSingle(((DataTable)periodicalStatisticsGlobal.StatisticsConfiguration).Rows[0]["moneySavedRatio"]);
                                    control.DataSource = periodicalStatisticsGlobal.StatisticsData;
                                    control.DataBind();
                                    builder.AppendFormat("<b>{0} {1}</b>", control.Title, control.TxtTitleAppend);
                                    // Image paths are rewritten from the relative images/ folder
                                    // to cid: references, so the rendered table refers to images
                                    // embedded in the mail.
                                    builder.Append(control.InnerHtml.Replace("src=\"images/", "src=\"cid:"));
                                    builder.Append("</td><td width=\"9\"><img src=\"cid:tdot.gif\" border=\"0\" width=\"0\"></td><td>");
                                    control.Title = TextResourceBase.GetText(userGroupConfiguration.DefaultLanguage, TEXT_SECTION, 17, TEXT[17]); // Header title
                                    control.DataSource = periodicalStatistics.StatisticsData;
                                    control.DataBind();
                                    builder.AppendFormat("<b>{0} {1}</b>", control.Title, control.TxtTitleAppend);
                                    builder.Append(control.InnerHtml.Replace("src=\"images/", "src=\"cid:"));
                                    builder.Append("</td></tr>");
                                    // Iterate filters
                                    bool leftSide = true;
                                    // Filters are visited in the manager's processing order; each
                                    // filter table shows only rows whose FilterGUID matches the
                                    // module GUID formatted with "d" (hyphenated, no braces).
                                    IFilterManager filterManager = FilterManagerFactory.GetFilterManager(FilterManagerType.SPAMfilterManager);
                                    foreach (Guid filterGuid in filterManager.FilterProcessingOrder)
                                    {
                                        // Each instance obtained here is handed back with
                                        // ReleaseInstanceOf after use, hidden filters included.
                                        ISPAMfilter filter = filterManager.NewInstanceOf(filterGuid) as ISPAMfilter;
                                        if (!filter.FilterHide)
                                        {
                                            // Filters are laid out two per row. leftSide opens a
                                            // row on the left cell and adds a spacer before the
                                            // right cell. A hidden filter does not flip it.
                                            if (leftSide)
                                            {
                                                builder.Append("<tr>");
                                            }
                                            else
                                            {
                                                builder.Append("</td><td width=\"9\"><img src=\"cid:tdot.gif\" border=\"0\" width=\"0\"></td>");
                                            }
                                            builder.Append("<td>");
                                            control.Title = filter.Translate(filter.ModuleFullName, userGroupConfiguration.DefaultLanguage);
                                            // Filter tables take the currency symbol and ratio
                                            // from the period's configuration, whereas the global
                                            // table used the all-time configuration.
                                            control.MoneySavedCurrencySymbol = Convert.ToString(((DataTable)periodicalStatistics.StatisticsConfiguration).Rows[0]["moneySavedCurrencySymbol"]);
                                            control.MoneySavedRatio = Convert.ToSingle(((DataTable)periodicalStatistics.StatisticsConfiguration).Rows[0]["moneySavedRatio"]);
                                            control.DataSource = periodicalStatistics.StatisticsData.Select("FilterGUID='" + filter.ModuleGUID.ToString("d") + "'");
                                            control.DataBind();
                                            builder.AppendFormat("<b>{0} {1}</b>", control.Title, control.TxtTitleAppend);
                                            builder.Append(control.InnerHtml.Replace("src=\"images/", "src=\"cid:"));
                                            builder.Append("</td>");
                                            leftSide = !leftSide;
                                        }
                                        filterManager.ReleaseInstanceOf(filterGuid, filter);
                                    }
                                    // Closes the last row and the table once the loop ends,
                                    // whatever the number of visible filters.
                                    builder.Append("</tr></table>");

                                    htmlSource = htmlSource.Replace("{FILTERSTATISTICS}", builder.ToString());
                                    mail.HtmlBody = htmlSource;
                                    MailHelper.PrepareHtmlBody(mail, ImageFilePath);

                                    // Send email
                                    foreach (string recipientEmail in (StringCollection)deliveryList[notificationType])
                                    {
                                        if (recipientEmail.Length != 0)
                                        {
                                            mail.ToEmail = recipientEmail;
                                            try
                                            {
                                                // Success is logged only when SendRaw returns true;
                                                // a false result is neither logged nor retried.
                                                if (base.SendRaw(mail))
                                                {
                                                    ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.DEBUG, string.Format("{0}{1}{2}", "Notification email sent to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), notificationType)));
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.GENERAL_NOTIFIER, STATUS_TYPE.FAULT, string.Format("{0}{1}{2}", "Failed to send notification email to: ", recipientEmail, " ; type: " + Enum.GetName(typeof(NOTIFICATION_TYPE), notificationType)));
                                                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
                                            }
                                        }
                                    }
                                }
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.INFO);
			}
			finally
			{
                // graph.jpg is deleted when the method ends, after an exception as well.
                FileUtilities.DeleteFile(ImageFilePath + "graph.jpg");
			}
		}


		/// <summary>
		/// Send a notification about problems with OWA integration.
		/// </summary>
		protected void OWAIntegrationCheck()
		{
			// Check only if OWA plugin is installed
			if (Configuration.OWAPluginInstalled && !OWAVerificator.IsIntegrated(Environment.ExchangeVersion, Environment.ExchangePath))
			{
				// The message is only queued; SendExceptionMail, called later in the same
				// callback, mails it to EXCEPTION_INFO recipients.
				NotificationManager.PublishMessage("OWA Plugin may not have been integrated properly. Please run the System Diagnostic tool to repair potential problem.");
			}
		}


		protected void UpdateThawteCRL()
		{
		}


        /// <summary>
        /// Disposes this instance.
        /// </summary>
		public override void Dispose()
		{
            try
            {
                // The base class is disposed on every call, repeated calls included; only the
                // local timer cleanup is guarded by _disposed.
                base.Dispose();
                if (!this._disposed)
                {
                    Dispose(true);
                    // Suppressing finalization after cleanup stops the finalizer from running
                    // Dispose(false) later.
                    GC.SuppressFinalize(this);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex);
            }
		}


        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> we are in the middle of disposing process and it's safe to manage other object (may include references) cleanup.</param>
		private void Dispose(bool disposing)
		{
			// Only the explicit path stops the timer; both paths set _disposed.
			if (disposing)
			{
                // Stop timers
                try
                {
                    StopTimer(ref _timerNotifier);
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
			}
			this._disposed = true;
		}
		#endregion

        #region ICaching interface implementation
        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ClearCache()
        {
            // Clearing the cache reloads recipients and registry settings from their sources and
            // rebuilds the timer, the same as saving settings through SetSettings.
            LoadSettings(true);
        }
        #endregion

        #region Internal structures
        /// <summary>
        /// Value record for one stored recipient row; since it is a struct held in an ArrayList,
        /// each entry is boxed and foreach over the list works on unboxed copies.
        /// </summary>
        private struct NotificationEntity
        {
            internal string EmailAddress;
            internal NOTIFICATION_TYPE NotificationType;
            internal int UserGroupID;

            internal NotificationEntity(string email, NOTIFICATION_TYPE notificationType, int userGroupID)
            {
                EmailAddress = email;
                NotificationType = notificationType;
                UserGroupID = userGroupID;
            }
        }
        #endregion
    }
}
