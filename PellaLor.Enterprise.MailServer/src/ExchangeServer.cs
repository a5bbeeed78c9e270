/*
 * Connects a mail-filtering engine to the Exchange local store through ExOLEDB, ADO and CDO.
 * Construction reads registry settings, registers an OnSyncSave and an OnTimer store event sink in
 * each system mailbox that Active Directory lists for this machine, and publishes the instance
 * over TCP remoting. Store events come in through ProcessMessage, ProcessClientMessage and
 * ProcessTimer. These build ExchangeMailMessage objects from item URLs and hand them to the
 * engine. The engine calls back through BlockMessage, the filter-property methods and
 * UpdateUserState to move mail into a per-user spam folder and to keep a hidden per-user
 * configuration message in the inbox. Store work is bracketed by Request and Release on one shared
 * semaphore.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using PellaLor.Enterprise;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.Common;
using ADODB;
using CDO;
using System.DirectoryServices;
using System.Reflection;
using System.Diagnostics;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// One instance serves both as the module the engine talks to through its interfaces and as the
	/// remoting endpoint. Most store paths are built by FormatItemPath, while BlockMessage and
	/// ProcessClientMessage open the URLs they are given.
	/// </summary>
	public class ExchangeServer : System.MarshalByRefObject, PellaLor.Enterprise.Interface.IMailServerModule, PellaLor.Enterprise.Interface.IModule, IExchangeServer, IDisposable
	{
		#region Variable declarations
		/// <summary>
		/// Subkey of HKEY_LOCAL_MACHINE read by LoadConfiguration. When the key is absent, the
		/// field defaults below stay in force.
		/// </summary>
		private const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Modules\MS\Exchange";

		/// <summary>
		/// Templates take {0} as the mailbox domain, {1} as the mailbox user name and {2} as a path
		/// relative to the mailbox root.
		/// </summary>
		private const string EXCHANGE_ITEMPATH_EX60 = @"file://./backofficestorage/{0}/MBX/{1}/{2}";
		/// <summary>
		/// FormatItemPath uses this template whenever ServerConfiguration.Version is anything other
		/// than 60.
		/// </summary>
		private const string EXCHANGE_ITEMPATH_EX65 = @"file://./backofficestorage/ADMIN/{0}/MBX/{1}/{2}";
		/// <summary>
		/// Display names of the two registration items created under StoreEvents/GlobalEvents. The
		/// duplicate cleanup in EnsureSinkRegistration keeps items that carry either name.
		/// </summary>
		private const string EXCHANGE_SINK_ONSYNCSAVE = "PellaLorSS";
		private const string EXCHANGE_SINK_ONTIMER = "PellaLorST";
		/// <summary>
		/// Custom property names that SetUserMessage writes on the hidden configuration message.
		/// </summary>
		private const string FIELD_TOOLBAR_ENABLED = "http://www.pellalor.com/enterprise/toolbar/enabled";
		private const string FIELD_TOOLBAR_URI = "http://www.pellalor.com/enterprise/toolbar/uri";
		private const string FIELD_FILTERS_ENABLED = "http://www.pellalor.com/enterprise/filters/enabled";
		private const string FIELD_PROPERTY_BASE = @"http://www.pellalor.com/enterprise/filters/{0}/{1}";
		/// <summary>
		/// Holds the hex identifier that CreateSPAMfolder returns, stored on the configuration
		/// message.
		/// </summary>
		private const string FIELD_SPAMFOLDER_ENTRYID = @"http://www.pellalor.com/enterprise/spamfolder/entryid";

		private PellaLor.Enterprise.Interface.IEngine _engineReference = null;
		/// <summary>
		/// COM ProgIds written as the SinkClass of the two registrations. They can be overridden by
		/// the SP and TP registry values.
		/// </summary>
		private string _onSyncSaveProgId = "PellaLor.SinkProcessor";
		private string _onTimerProgId = "PellaLor.SinkProcessor";
		/// <summary>
		/// Written as the timer registration's TimerInterval, and can be overridden by the TI
		/// registry value.
		/// </summary>
		private int _onTimerInterval = 60;
		/// <summary>
		/// Folder name relative to the mailbox root that receives blocked mail. It can be
		/// overridden by the SFN registry value.
		/// </summary>
		private string _spamFoldername = "PellaLor";
		
		/// <summary>
		/// An empty string means the value has not been looked up yet. The properties
		/// DEFAULT_NAMING_CONTEXT and LOCAL_DOMAIN fill these fields on first use and then cache
		/// them.
		/// </summary>
		private string _default_naming_context = "";
		private string _local_domain = "";

		private Thread _timerThread = null;
		/// <summary>
		/// Set under lock(this) in ProcessTimer and cleared by the worker thread when its run ends,
		/// so at most one rescan runs at a time.
		/// </summary>
		private bool _timerIsRunning=false;

		/// <summary>
		/// {0} is filled by plain string replacement rather than string.Format, because the filter
		/// also contains a literal "{" that string.Format would reject.
		/// </summary>
		private const string LDAPQUERY_SEARCH_SYSTEMMAILBOXES = @"(&(&(&(objectClass=user)(msExchHomeServerName=/o=*cn=Servers/cn={0}))(cn=SystemMailbox{*)))";

        /// <summary>
        /// Created with a count of five. Methods below call Request before store work and Release
        /// in a finally block. Code that already holds a slot must not call another method that
        /// requests one.
        /// </summary>
        private PellaLor.Enterprise.Common.Semaphore _adoConnections = new PellaLor.Enterprise.Common.Semaphore(5);

		private System.Runtime.Remoting.Channels.Tcp.TcpChannel _channel = null;
		/// <summary>
		/// Default TCP port for the remoting channel, overridable by the Remoting registry value.
		/// </summary>
		private int _tcpPort = 2410;
		private System.Runtime.Remoting.ObjRef _remotingReference = null;
		/// <summary>
		/// Same object as this, kept so that RemotingServices.Marshal and Disconnect act on the
		/// same reference.
		/// </summary>
		private ExchangeServer _selfReference = null;
		#endregion
		#region Construction/referencing/remoting
		/// <summary>
		/// Order matters here. LoadConfiguration must run first, because sink registration reads
		/// the ProgIds and interval, and PublishRemoting reads the port. An exception from any step
		/// makes construction fail.
		/// </summary>
		public ExchangeServer()
		{
			_selfReference = this;
			this.LoadConfiguration();
			this.EnsureSinkRegistration();
			this.PublishRemoting();
		}

		private void EnsureSinkRegistration()
		{
			// The Active Directory lookup runs before the slot is taken and outside the try, so a
			// directory failure propagates to the constructor.
			string[] mailboxes = this.GetSystemMailboxes();
			_adoConnections.Request();

			try
			{
				// Each system mailbox gets its own connection. A failure is logged at Important
				// level and the loop moves on to the next mailbox.
				foreach(string mbox in mailboxes)
				{

					ADODB.Connection adoConnection = new ADODB.ConnectionClass();
					adoConnection.Provider = "ExOLEDB.DataSource";
					string messagePath = this.FormatItemPath(mbox, this.LOCAL_DOMAIN, "StoreEvents/GlobalEvents/" + EXCHANGE_SINK_ONSYNCSAVE);

					try
					{
						adoConnection.Open(messagePath,"","",(int)ConnectOptionEnum.adOptionUnspecified);
					
						// Deleting duplicate registrations...
						try
						{
							// Selects registration items in GlobalEvents whose SinkClass is
							// PellaLor.SinkProcessor but whose display name matches neither of the
							// two names used here. Single quotes in the path are doubled for the
							// SQL string literal.
							string sqlString = "SELECT * FROM SCOPE ('SHALLOW TRAVERSAL OF \"" + this.FormatItemPath(mbox, this.LOCAL_DOMAIN, "StoreEvents/GlobalEvents/").Replace("'", "''") + "\"') WHERE (\"" + "http://schemas.microsoft.com/exchange/events/SinkClass" + "\" = 'PellaLor.SinkProcessor') AND (\"DAV:displayname\" != '" + EXCHANGE_SINK_ONSYNCSAVE + "' ) AND (\"" + "DAV:displayname" + "\" != '" + EXCHANGE_SINK_ONTIMER + "' )";
							ArrayList duplicateList = new ArrayList();
							object v;
							// Retrieving the Messages
							ADODB.Recordset Rs = adoConnection.Execute(sqlString, out v, -1);
							while (!Rs.EOF)
							{
								duplicateList.Add(Rs.Fields["http://schemas.microsoft.com/exchange/permanenturl"].Value.ToString());
								Rs.MoveNext();
							}
							Rs.Close();
							
							// Deletion works from the collected permanent URLs after the recordset
							// has been closed.
							for (int curElem = 0; curElem < duplicateList.Count; curElem ++)
							{
								ADODB.Record record = new ADODB.RecordClass();
								unchecked
								{
									record.Open(duplicateList[curElem].ToString(), adoConnection, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
								}
								record.DeleteRecord(duplicateList[curElem].ToString(), false);
								record.Close();
							}
						}
						catch (Exception exCleanUP)
						{
							// A cleanup failure is logged only at Verbose level, and the
							// registration still goes ahead.
							ExceptionManager.Publish(exCleanUP,ExceptionLogLevel.Verbose,ServerConfiguration.ExceptionDetails);
						}

						adoConnection.BeginTrans();
						
						ADODB.Record adoRecord = new ADODB.RecordClass();

						// Opened with adOpenIfExists and then every registration field is set, so
						// a registration left from an earlier start is rewritten with the current
						// configuration.
						adoRecord.Open(messagePath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adOpenIfExists,RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
						adoRecord.Fields["dav:contentclass"].Value = "urn:content-class:storeeventreg";
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/EventMethod"].Value = "OnSyncSave";
                        adoRecord.Fields["http://schemas.microsoft.com/exchange/events/SinkClass"].Value = this._onSyncSaveProgId;
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/Enabled"].Value = true;
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/MatchScope"].Value = "ANY";
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/Priority"].Value = "1";
						adoRecord.Fields.Update();
						
						adoConnection.CommitTrans();
					
					} 
					catch (Exception ex1)
					{
						ExceptionManager.Publish(ex1, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
					}

					finally
					{
						// State 0 is adStateClosed. The check skips Close when Open itself failed.
						if (adoConnection.State != 0)
							adoConnection.Close();
					}
				}

				// Second pass for the timer registration. The duplicate cleanup runs only in the
				// first pass.
				foreach(string mbox in mailboxes)
				{

					ADODB.Connection adoConnection = new ADODB.ConnectionClass();
					adoConnection.Provider = "ExOLEDB.DataSource";
					string messagePath = this.FormatItemPath(mbox, this.LOCAL_DOMAIN, "StoreEvents/GlobalEvents/" +  EXCHANGE_SINK_ONTIMER);

					try
					{
						adoConnection.Open(messagePath,"","",(int)ConnectOptionEnum.adOptionUnspecified);
					
						adoConnection.BeginTrans();
						
						ADODB.Record adoRecord = new ADODB.RecordClass();

						adoRecord.Open(messagePath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adOpenIfExists,RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
						adoRecord.Fields["dav:contentclass"].Value = "urn:content-class:storeeventreg";
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/EventMethod"].Value = "OnTimer";
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/SinkClass"].Value = this._onTimerProgId;
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/Enabled"].Value = true;
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/MatchScope"].Value = "ANY";
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/Priority"].Value = "1";
						// The start time is one day before now, and the interval comes from the
						// configuration as a string.
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/TimerStartTime"].Value = DateTime.Now.AddDays(-1);
						adoRecord.Fields["http://schemas.microsoft.com/exchange/events/TimerInterval"].Value = this._onTimerInterval.ToString();
						adoRecord.Fields.Update();
						
						adoConnection.CommitTrans();
					
					} 
					catch (Exception ex1)
					{
						ExceptionManager.Publish(ex1, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
					}

					finally
					{
						if (adoConnection.State != 0)
							adoConnection.Close();
					}
				}
			}
			catch (Exception exTop)
			{
				ExceptionManager.Publish(exTop, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				// One slot covers the whole registration run across all mailboxes.
				_adoConnections.Release();
			}
		}

		/// <summary>
		/// Each registry value falls back to the current field default when missing. A TI or
		/// Remoting value that cannot be converted makes Convert.ToInt32 throw out of the
		/// constructor.
		/// </summary>
		private void LoadConfiguration()
		{
			RegistryKey configurationKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);
			if (configurationKey != null)
			{
				this._onSyncSaveProgId = Convert.ToString(configurationKey.GetValue("SP",this._onSyncSaveProgId));
				this._onTimerProgId = Convert.ToString(configurationKey.GetValue("TP",this._onTimerProgId));
				this._onTimerInterval = Convert.ToInt32(configurationKey.GetValue("TI",this._onTimerInterval));
				this._spamFoldername = Convert.ToString(configurationKey.GetValue("SFN",this._spamFoldername));
				this._tcpPort = Convert.ToInt32(configurationKey.GetValue("Remoting",this._tcpPort));
				configurationKey.Close();
			}
		}

		private string FormatItemPath(string mailboxUsername, string mailboxDomainName, string mailboxRelativeItem)
		{
			if (mailboxDomainName.Trim() == "")
				mailboxDomainName = this.LOCAL_DOMAIN;

			return string.Format(ServerConfiguration.Version == 60 ? EXCHANGE_ITEMPATH_EX60 : EXCHANGE_ITEMPATH_EX65 ,mailboxDomainName,  mailboxUsername, mailboxRelativeItem);
		}

		/// <summary>
		/// Round-trips the text through ASCII, so each character outside the ASCII range comes back
		/// as '?'. BlockMessage uses this to build the destination file name.
		/// </summary>
		string ToAscii(string text)
		{
			byte[] asciiBytes = Encoding.ASCII.GetBytes(text);
			return Encoding.ASCII.GetString(asciiBytes);
		}
		#region Remoting
		/// <summary>
		/// Registers a TCP channel named PellaLorExServer on the configured port. It then marshals
		/// this same instance as the well-known object PellaLorExServer, typed as IExchangeServer.
		/// </summary>
		private void PublishRemoting()
		{
			IDictionary properties = new Hashtable();
			properties.Add("name","PellaLorExServer");
			properties.Add("port",this._tcpPort);
			this._channel = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(properties, null, null);
			System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(this._channel);
		
			this._remotingReference = System.Runtime.Remoting.RemotingServices.Marshal(this._selfReference,"PellaLorExServer",typeof(IExchangeServer));
			Console.WriteLine("Exchange Server Module ready to servce @ " + _remotingReference.URI);
		}

		/// <summary>
		/// Reverses PublishRemoting in the opposite order: the object is disconnected, then the
		/// channel is unregistered. Called from Dispose.
		/// </summary>
		private void UnPublishRemoting()
		{
			System.Runtime.Remoting.RemotingServices.Disconnect(this._selfReference);
			System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(this._channel);
			this._remotingReference = null;
			this._channel = null;
			Console.WriteLine("Exchange Server Handler disconnected");
		}
		#endregion
		#endregion
		#region Exchange specific
		internal string DEFAULT_NAMING_CONTEXT
		{
			get
			{	
				if (this._default_naming_context == "")
				{
					DirectoryEntry de = new DirectoryEntry("LDAP://rootDSE");
					this._default_naming_context = de.Properties["defaultNamingContext"].Value.ToString().Trim();	
					de.Close();	
				}
				return _default_naming_context;
			}
		}

		/// <summary>
		/// Example: "DC=corp,DC=example,DC=com" is lowercased, split on commas and joined with dots
		/// into "dc=corp.dc=example.dc=com". Removing "dc=" then gives "corp.example.com".
		/// </summary>
		internal string LOCAL_DOMAIN
		{
			get
			{	
				if (this._local_domain == "")
				{
					this._local_domain = String.Join(".", this.DEFAULT_NAMING_CONTEXT.ToLower().Split(",".ToCharArray())).Replace("dc=","");
				}
				return _local_domain;
			}
		}

		/// <summary>
		/// Searches from the root of the default naming context with the given filter. The caller
		/// owns the returned collection and must dispose it.
		/// </summary>
		internal SearchResultCollection SelectADObjects(string LDAPQuery)
		{
			string LDAPlocation = "LDAP://" + this.DEFAULT_NAMING_CONTEXT;
			// Not disposed: under Mono, disposing the searcher closes the connection that the
			// entries of its results go on using.
			DirectorySearcher ds = new DirectorySearcher(new DirectoryEntry(LDAPlocation));
			{
				ds.Filter = LDAPQuery;
				ds.CacheResults = true;
				return ds.FindAll();
			}
		}

		/// <summary>
		/// Returns the names of the system mailbox objects homed on this machine, taken from their
		/// directory entries.
		/// </summary>
		internal string[] GetSystemMailboxes()
		{
			string query = LDAPQUERY_SEARCH_SYSTEMMAILBOXES.Replace("{0}",ServerConfiguration.MachineName);
			SearchResultCollection rslt = this.SelectADObjects(query);
			
			ArrayList mailboxes = new ArrayList(query.Length);
			
			foreach(SearchResult sr in rslt)
				using (DirectoryEntry mailbox = sr.GetDirectoryEntry())
					mailboxes.Add(mailbox.Name.Remove(0,3));
			rslt.Dispose();
			
			return (mailboxes.ToArray(typeof(string)) as string[]);
		}

		#region Exchange I/O

		/// <summary>
		/// Expects an open connection and starts its own transaction. It creates the hidden
		/// configuration message at messagePath, overwriting anything there, and commits. On
		/// failure it logs the path, rolls back and rethrows to the caller.
		/// </summary>
		private void CreateDefaultUserConfig(ref ADODB.Connection adoConnection, ref string messagePath)
		{
			adoConnection.BeginTrans();
			ADODB.Record adoRecord = new ADODB.RecordClass();
			try 
			{
				adoRecord.Open(messagePath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adCreateOverwrite,RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
				adoRecord.Fields["DAV:contentclass"].Value = "urn:content-classes:message";
				adoRecord.Fields["DAV:ishidden"].Value = true;
				adoRecord.Fields["http://schemas.microsoft.com/mapi/proptag/x67aa000b"].Value = true;
				adoRecord.Fields["urn:schemas:httpmail:subject"].Value = "PellaLor Enterprise Configuration - Do not delete";
				adoRecord.Fields.Update();
				adoConnection.CommitTrans();
			}
			catch (Exception ex)
			{
				NameValueCollection nvc = ServerConfiguration.ExceptionDetails;
				nvc.Add("MethodName", "CreateDefaultUserConfig");
				nvc.Add("MessagePath", messagePath);
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, nvc);
				adoConnection.RollbackTrans();
				throw ex;
			}
			if (adoRecord.State != ADODB.ObjectStateEnum.adStateClosed)
				adoRecord.Close();
		}

		private ADODB.Record GetUserConfigurationRecord(ref ADODB.Connection adoConnection, ref string mailboxUsername, ref string mailboxDomainName)
		{
			return GetUserConfigurationRecord(ref adoConnection,ref mailboxUsername, ref mailboxDomainName,false);
		}

		/// <summary>
		/// Expects an open connection (State 1 is adStateOpen). It finds the inbox through the
		/// mailbox root's httpmail:inbox field and opens inbox + "/SFCfg.EML" read-write. The
		/// caller must close the returned record.
		/// </summary>
		private ADODB.Record GetUserConfigurationRecord(ref ADODB.Connection adoConnection, ref string mailboxUsername, ref string mailboxDomainName, bool delete)
		{
			if (adoConnection.State != 1)
				throw new Exception("Connection not open");

			string userPath = FormatItemPath(mailboxUsername,mailboxDomainName,"");
			ADODB.Record mailRecord = new ADODB.Record();
			unchecked
			{
				mailRecord.Open(userPath, adoConnection, ADODB.ConnectModeEnum.adModeRead,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
			}

			string inboxPath = mailRecord.Fields["urn:schemas:httpmail:inbox"].Value.ToString();
			mailRecord.Close();

			string configMessagePath = inboxPath + @"/SFCfg.EML";

			mailRecord = new ADODB.RecordClass();
			try 
			{
				unchecked
				{
					mailRecord.Open(configMessagePath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
				}
				// With delete set, the existing message is removed, and the bare exception jumps
				// into the catch below. The caller therefore receives a newly created default
				// record.
				if (delete)
				{
					mailRecord.DeleteRecord(configMessagePath,false); 
					throw new Exception();
				}
			}
			catch 
			{
				// Any failure to open leads here. A default message is created, and the method
				// calls itself with delete false. If creation throws, the exception propagates to
				// the caller.
				this.CreateDefaultUserConfig(ref adoConnection, ref configMessagePath);
				return GetUserConfigurationRecord(ref adoConnection, ref mailboxUsername, ref mailboxDomainName, false);
			}
			return mailRecord;
		}

		/// <summary>
		/// Writes the filter and toolbar flags, the spam folder identifier and the toolbar URI onto
		/// the configuration message. It then replaces its attachments with the toolbar image when
		/// one is configured. If the connection cannot be opened, the method logs and returns, and
		/// the finally still releases the slot.
		/// </summary>
		internal void SetUserMessage(string mailboxUsername, string mailboxDomainName, bool filterEnabled, bool toolbarEnabled)
		{
			// Made before this call takes its connection slot, as CreateSPAMfolder takes one of its own.
			string spamFolderEntryId = this.CreateSPAMfolder(mailboxUsername, mailboxDomainName);
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.ConnectionClass();

				adoConnection.Provider = "ExOLEDB.DataSource";
				string userPath = this.FormatItemPath(mailboxUsername, mailboxDomainName,"");
				try
				{	
					adoConnection.Open(userPath,"","",(int)ConnectOptionEnum.adOptionUnspecified);
				}
				catch (Exception ex) 
				{
					ExceptionManager.Publish(ex, ServerConfiguration.ExceptionDetails);
					return;
				}

				try
				{
					ADODB.Record Mail_Record = GetUserConfigurationRecord(ref adoConnection,ref mailboxUsername, ref mailboxDomainName);

					adoConnection.BeginTrans();
					try 
					{
						// The engine's DataSet may be null, have no tables or have no rows. In
						// each of those cases settingsRow is null, and the toolbar URI falls back
						// to the default site.
						System.Data.DataSet toolbarSettings = this._engineReference.GetToolbarSettings();

						System.Data.DataRow settingsRow = (toolbarSettings == null || toolbarSettings.Tables.Count == 0 || toolbarSettings.Tables[0].Rows.Count == 0) ? null : toolbarSettings.Tables[0].Rows[0];

						Mail_Record.Fields[FIELD_FILTERS_ENABLED].Value = filterEnabled;
						Mail_Record.Fields[FIELD_TOOLBAR_ENABLED].Value = toolbarEnabled;
						Mail_Record.Fields[FIELD_SPAMFOLDER_ENTRYID].Value = spamFolderEntryId;
						Mail_Record.Fields[FIELD_TOOLBAR_URI].Value = settingsRow == null ? "http://www.pellalor.com" : (settingsRow.IsNull("ToolbarURI") ? "http://www.pellalor.com" : settingsRow["ToolbarURI"].ToString());

						Mail_Record.Fields.Update();

						CDO.Message msg = new CDO.MessageClass();

						// Binds a CDO message to the open record through its "_Record" interface,
						// so attachment changes apply to the configuration item itself.
						msg.DataSource.OpenObject(Mail_Record, "_Record");

						// Existing attachments are always cleared. An image is attached, and the
						// CDO data source saved, only when ToolbarIMG is non-empty.
						msg.Attachments.DeleteAll();

						if (settingsRow != null && !settingsRow.IsNull("ToolbarIMG") && settingsRow["ToolbarIMG"].ToString() != "")
						{
							msg.AddAttachment(settingsRow["ToolbarIMG"].ToString(),"","");
							msg.DataSource.Save();
						}
                        
						adoConnection.CommitTrans();
					} 
					catch (Exception ex1)
					{
						// A failure anywhere in the update rolls back and is logged here, not
						// rethrown.
						adoConnection.RollbackTrans();
						ExceptionManager.Publish(ex1,ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
					}
					// The record is closed whether or not the transaction committed.
					if (Mail_Record.State != ADODB.ObjectStateEnum.adStateClosed)
						Mail_Record.Close();
				}
				catch (Exception ex1)
				{
					ExceptionManager.Publish(ex1, ExceptionLogLevel.Medium, ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}

			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}
		}

		/// <summary>
		/// Writes each dictionary entry as a field on the configuration message, inside one
		/// transaction. Failures are logged together with the method name and the mailbox.
		/// </summary>
		internal void SetUserMessageProperties(string mailboxUsername, string mailboxDomainName, string prefix, StringDictionary properties)
		{
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.ConnectionClass();
				adoConnection.Provider = "ExOLEDB.DataSource";
				string userPath = this.FormatItemPath(mailboxUsername, mailboxDomainName,"");

				try
				{
					adoConnection.Open(userPath,"","",(int)ConnectOptionEnum.adOptionUnspecified);
				}
				catch (Exception ex) 
				{	
					ExceptionManager.Publish(ex, ExceptionLogLevel.Medium,ServerConfiguration.ExceptionDetails);
					return;
				}

				try
				{
					ADODB.Record mailRecord;
					mailRecord = this.GetUserConfigurationRecord(ref adoConnection, ref mailboxUsername, ref mailboxDomainName);
						
					adoConnection.BeginTrans();
					try 
					{
						foreach(string name in properties.Keys)
						{
							mailRecord.Fields["http://www.pellalor.com/filters/" + prefix + "/" + name].Value = properties[name];
						}
						mailRecord.Fields.Update();
						mailRecord.Close();
						adoConnection.CommitTrans();
					}
					catch (Exception ex)
					{
						// Rethrown so that the outer catch logs it with the method name and
						// mailbox details.
						adoConnection.RollbackTrans();
						throw ex;
					}

				}
				catch (Exception ex)
				{
					NameValueCollection nvc = ServerConfiguration.ExceptionDetails;
					nvc.Add("MethodName", "SetUserMessageProperties");
					nvc.Add("MailboxUsername", mailboxUsername);
					nvc.Add("MailboxDomain", mailboxDomainName);
					ExceptionManager.Publish(ex, ExceptionLogLevel.Important, nvc);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}
		}

		/// <summary>
		/// Returns an empty dictionary when the connection cannot be opened. If reading fails part
		/// way, the entries collected before the failure are returned.
		/// </summary>
		internal StringDictionary GetUserMessageProperties(string mailboxUsername, string mailboxDomainName, string prefix)
		{
			StringDictionary sd = new StringDictionary();
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.ConnectionClass();
				adoConnection.Provider = "ExOLEDB.DataSource";
				string userPath = this.FormatItemPath(mailboxUsername, mailboxDomainName,"");

				try
				{
					adoConnection.Open(userPath,"","",(int)ConnectOptionEnum.adOptionUnspecified);
				}
				catch (Exception ex) 
				{
					ExceptionManager.Publish(ex, ExceptionLogLevel.Medium, ServerConfiguration.ExceptionDetails);
					return sd;
				}

				try
				{
					ADODB.Record mailRecord = this.GetUserConfigurationRecord(ref adoConnection, ref mailboxUsername, ref mailboxDomainName);

					for(int i = 0; i < mailRecord.Fields.Count; i ++)
					{
						string curField = mailRecord.Fields[i].Name;
						if (curField.IndexOf("/" + prefix + "/") > -1)
						{
							curField = curField.Substring(curField.IndexOf("/" + prefix + "/"));
							curField = curField.Substring(curField.IndexOf("/", 1) + 1);

							// A null field value is returned as the placeholder text "<NULL>".
							if (mailRecord.Fields[i].Value == null)
								sd.Add(curField, "<NULL>");
							else
								sd.Add(curField, mailRecord.Fields[i].Value.ToString());
						}
					}
					mailRecord.Close();
				}
				catch (Exception ex)
				{
					ExceptionManager.Publish(ex, ExceptionLogLevel.Medium,ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}
			
			return sd;
		}

		/// <summary>
		/// Returns the folder identifier, taken from the binary MAPI property, as uppercase hex. It
		/// returns an empty string if the open, the creation or the read fails.
		/// </summary>
		internal string CreateSPAMfolder(string mailboxUsername, string mailboxDomainName)
		{
			string mid = "";
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.ConnectionClass();
				adoConnection.Provider = "ExOLEDB.DataSource";

				try
				{
					string folderPath = this.FormatItemPath(mailboxUsername,mailboxDomainName,this._spamFoldername);

					adoConnection.Open(folderPath,"","",(int)ConnectOptionEnum.adOptionUnspecified);

					ADODB.Record spamFolderRecord  = new ADODB.RecordClass();
					
					bool folderIsLinked = false;
					try
					{
						unchecked
						{
							spamFolderRecord.Open(folderPath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
						}
						
						byte[] MIDs = (byte[])spamFolderRecord.Fields["http://schemas.microsoft.com/mapi/proptag/0x0FFF0102"].Value;
						mid = "";
						// Each byte becomes two uppercase hex digits: the bytes 0x0A, 0xFF and
						// 0x01 give "0AFF01".
						for(int j = 0; j < MIDs.Length; j++)
						{
							mid += (MIDs[j].ToString("X").Length < 2 ? "0":"") + MIDs[j].ToString("X");
						}
						
						spamFolderRecord.Close();

						folderIsLinked = true;
					}
					catch
					{
					
					}
				
					// An exception from the open or the property read leaves folderIsLinked false,
					// which sends control to the creation branch.
					if (folderIsLinked == false)
					{
						adoConnection.BeginTrans();
						spamFolderRecord = new ADODB.RecordClass();
						// adCreateOverwrite combined with adCreateCollection creates the path as a
						// folder, replacing whatever sits there. It is then given a mail folder
						// class.
						spamFolderRecord.Open(folderPath,adoConnection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adCreateOverwrite | ADODB.RecordCreateOptionsEnum.adCreateCollection,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
					
						spamFolderRecord.Fields["DAV:contentclass"].Value = "urn:content-classes:folder";
						spamFolderRecord.Fields["http://schemas.microsoft.com/exchange/outlookfolderclass"].Value = "IPF.Note";
						spamFolderRecord.Fields.Update();
						
						adoConnection.CommitTrans();
						
						spamFolderRecord.Close();

						spamFolderRecord  = new ADODB.RecordClass();
						unchecked
						{
							spamFolderRecord.Open(folderPath,adoConnection, ADODB.ConnectModeEnum.adModeRead,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
						}
						
						byte[] MIDs = (byte[])spamFolderRecord.Fields["http://schemas.microsoft.com/mapi/proptag/0x0FFF0102"].Value;
						mid = "";
						for(int j = 0; j < MIDs.Length; j++)
						{
							mid += (MIDs[j].ToString("X").Length < 2 ? "0":"") + MIDs[j].ToString("X");
						}
						
						spamFolderRecord.Close();
					}


				}
				catch (Exception ex1)
				{
					ExceptionManager.Publish(ex1, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}

			return mid;
		}

		/// <summary>
		/// position records how far the method got, and it is added to the logged details when
		/// anything throws. All exceptions are logged here rather than returned to the caller.
		/// </summary>
		public void ProcessMessage(string messageUri)
		{
			int position = 0;
			try
			{
				#region Parse url*

				string[] arrParts = messageUri.Split("/".ToCharArray());
				position = 1;
				string mailboxName = arrParts[ServerConfiguration.Version == 60 ? 6 : 6];

				position = 2;
				string mailboxDomain = arrParts[4];
				position = 3;
				IUser user = this._engineReference.UserDirectory[mailboxName,mailboxDomain];

				#endregion 

				position = 4;
				if (user == null)
					throw new ArgumentException("User with mailbox username " + mailboxName + " was not found in the UserDirectory");

				// For a user with filtering turned off, only an information event is written and
				// the message is left untouched.
				if (user.FilterEnabled == false)
				{
					ExceptionManager.PublishMessage(user.Username + " is not filter enabled", EventLogEntryType.Information);
					return;
				}
					
				position = 5;
				ExchangeMailMessage mail = null;

				// The slot covers only construction of the message. The engine's FilterMessage
				// runs after the slot has been released.
				_adoConnections.Request();


				try
				{
					mail = new ExchangeMailMessage(user,messageUri);
					position = 6;
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					_adoConnections.Release();
				}
				
				position = 7;

				this._engineReference.FilterMessage(mail);
				position = 8;

			}
			catch (Exception ex)
			{
				NameValueCollection nvc = ServerConfiguration.ExceptionDetails;
				nvc.Add("MethodName", "ProcessMessage");
				nvc.Add("messageUri", messageUri);
				nvc.Add("methodPosition", position.ToString());
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, nvc);
			}
			
		}

		/// <summary>
		/// Reads the custom query/count field of the item. Only a non-zero count leads to the user
		/// lookup and the engine's ProcessClientMessages call.
		/// </summary>
		public void ProcessClientMessage(string messageUri, int flags)
		{
			_adoConnections.Request();
			try
			{

				ADODB.Connection adoConnection = new ADODB.ConnectionClass();
				adoConnection.Provider = "ExOLEDB.DataSource";

				try
				{
					adoConnection.Open(messageUri,"","",(int)ConnectOptionEnum.adOptionUnspecified);

					ADODB.Record mailRecord = new ADODB.RecordClass();
 
					try
					{
						unchecked
						{
							mailRecord.Open(messageUri, adoConnection, ADODB.ConnectModeEnum.adModeRead,
								ADODB.RecordCreateOptionsEnum.adFailIfNotExists,
								ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
						}
						int queryCount = 0;
						if (mailRecord.Fields["http://www.pellalor.com/enterprise/query/count"] != null)
						{
							if (mailRecord.Fields["http://www.pellalor.com/enterprise/query/count"].Value != null)
							{
								queryCount = Convert.ToInt32(mailRecord.Fields["http://www.pellalor.com/enterprise/query/count"].Value);
							}
						}
						mailRecord.Close();

						if (queryCount != 0)
						{
							string[] arrParts = messageUri.Split("/".ToCharArray());
							string mailboxName = arrParts[ServerConfiguration.Version == 60 ? 6 : 6];
							string mailboxDomain = arrParts[4];

							IUser user = this._engineReference.UserDirectory[mailboxName,mailboxDomain];
							if (user == null)
								throw new ArgumentException("User with mailbox username " + mailboxName + ", was not found in the UserDirectory");

							ExchangeMailMessage mail = new ExchangeMailMessage(user,messageUri);
							
							// The slot is given back while the engine works: its filters read and
							// write the user's properties, which take slots of their own.
							_adoConnections.Release();
							try
							{
								this._engineReference.ProcessClientMessages(mail);
							}
							finally
							{
								// Requesting again in the finally keeps the count balanced for the
								// Release in the outer finally, even when the engine throws.
								_adoConnections.Request();
							}

						}
					
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
					}

					// Closes the record here when an exception left it open.
					if (mailRecord.State != ADODB.ObjectStateEnum.adStateClosed)
					{
						mailRecord.Close();
					}
				
				}
				catch (Exception ex1)
				{
					ExceptionManager.Publish(ex1, ExceptionLogLevel.Medium, ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}	
		}

		/// <summary>
		/// Returns at once. The check-and-set under the lock makes a timer event that arrives
		/// during a run return without starting a second rescan.
		/// </summary>
		public void ProcessTimer(string timerUri)
		{
			lock (this)
			{
				if (_timerIsRunning)
					return;
				_timerIsRunning = true;
			}

			try
			{
				_timerThread = new Thread(new ThreadStart(this.ProcessTimerThread));
				_timerThread.Name = "SEMExTimerThread";
				_timerThread.Priority = ThreadPriority.BelowNormal;
				_timerThread.Start();
			}
			catch (Exception exTimer)
			{
				ExceptionManager.Publish(exTimer, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
		}

		/// <summary>
		/// Runs on the background thread. The flag is cleared in the finally, so the next timer
		/// event can start a run even after a failure. A full garbage collection and wait for
		/// finalizers follow each run.
		/// </summary>
		private void ProcessTimerThread()
		{
			try
			{
				// This is the only place in this class that checks the engine reference for null
				// before using it.
				if (this._engineReference == null || this._engineReference.UserDirectory == null)
					return;

				// Users are rescanned one after another. ReScanMailbox logs its own failures, so
				// one bad mailbox does not stop the rest.
				IUser[] filterEnabledUsers = this._engineReference.UserDirectory.FilterEnabledUsers;
			
				foreach (IUser user in filterEnabledUsers)
				{
					ReScanMailbox(user);
				}
			}
			catch (Exception exTimerThread)
			{
				ExceptionManager.Publish(exTimerThread, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_timerIsRunning = false;
			}

			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Sends every unread, visible, non-folder item directly in the user's inbox through the
		/// engine's FilterMessage. The slot is held for the whole scan, including the engine calls.
		/// </summary>
		private void ReScanMailbox(IUser _user)
		{
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.ConnectionClass();

				adoConnection.Provider = "ExOLEDB.DataSource";
				
				try
				{
					String queryFolder = this.FormatItemPath(_user.MailboxUsername, _user.MailboxDomainName, "");
					adoConnection.Open(queryFolder,"","",(int)ConnectOptionEnum.adOptionUnspecified);
					
					ADODB.Record mailRecord = new ADODB.RecordClass();
					unchecked
					{
						mailRecord.Open(queryFolder, adoConnection, ADODB.ConnectModeEnum.adModeRead,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
					}

					string strFolder = mailRecord.Fields["urn:schemas:httpmail:inbox"].Value.ToString();
					mailRecord.Close();

					// Single quotes in the folder URL are doubled for the SQL literal, so "it's"
					// becomes "it''s".
					string sqlString = 
						"SELECT " +
						"\"DAV:displayname\", " +
						"\"http://schemas.microsoft.com/exchange/permanenturl\" " +
						"FROM SCOPE('SHALLOW TRAVERSAL OF \"" + strFolder.Replace("'", "''") + "\"') " +
						"WHERE (\"urn:schemas:httpmail:read\" = False " +
						"AND \"DAV:ishidden\"=False " +
						"AND \"DAV:isfolder\" = False )";

					// Retrieving the Messages
					object v;
					Recordset Rs = adoConnection.Execute(sqlString,out v,(int)ConnectOptionEnum.adOptionUnspecified);

					while (!Rs.EOF)
					{
						ExchangeMailMessage mail = new ExchangeMailMessage(_user,Rs.Fields["http://schemas.microsoft.com/exchange/permanenturl"].Value.ToString());
						this._engineReference.FilterMessage(mail);
						Rs.MoveNext();
					}
					Rs.Close();

				}
				catch (Exception exTimer)
				{
					ExceptionManager.Publish(exTimer, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}
		}

		#endregion

		#endregion
		#region IMailServerModule Members
		/// <summary>
		/// Set by the engine.
		/// </summary>
		public PellaLor.Enterprise.Interface.IEngine PellaLorEngine
		{
			set
			{
				this._engineReference = value;
			}
		}
		
		/// <summary>
		/// Queues the blocking on the thread pool and returns immediately. The worker calls the
		/// two-argument overload with createSPAMfolder true and then disposes the message.
		/// </summary>
		public void BlockMessage(PellaLor.Enterprise.Interface.IMailMessage message)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.ThreadBlockMessage),message);
		}

		private void ThreadBlockMessage(object o)
		{
			IMailMessage message = o as IMailMessage;
			this.BlockMessage(ref message, true);
			((IDisposable)message).Dispose();
		}

		/// <summary>
		/// Moves the item into the owner's spam folder. Any failure sets error. When
		/// createSPAMfolder is true, the folder is then created and the move tried once more with
		/// false, so the retry cannot recurse further.
		/// </summary>
		public void BlockMessage(ref PellaLor.Enterprise.Interface.IMailMessage message, bool createSPAMfolder)
		{
			if (!(message is ExchangeMailMessage))
				throw new ArgumentException("Exchange Server module only accepts ExchangeServerMails","message");

			ExchangeMailMessage mail = message as ExchangeMailMessage;
			bool error = false;
			_adoConnections.Request();
			try
			{
				ADODB.Connection adoConnection = new ADODB.Connection();
				adoConnection.Provider = "ExOLEDB.DataSource";

				try
				{
					string src = mail.PermanentLocation;
					adoConnection.Open(src,"","",(int)ConnectOptionEnum.adOptionUnspecified);
					ADODB.Record oADORecord = new ADODB.RecordClass();
					unchecked
					{
						oADORecord.Open(src, adoConnection, ADODB.ConnectModeEnum.adModeReadWrite,ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified,"","");
					}

					string mailName = oADORecord.Fields["DAV:displayname"].Value.ToString();
					// Drops the last four characters of the display name, so "Offer.EML" becomes
					// "Offer". The name is then ASCII-filtered and given ".EML" inside the spam
					// folder.
					mailName = mailName.Substring(0,mailName.Length - 4);
					string asciiName = this.ToAscii(mailName);
					string dest = FormatItemPath(mail.Owner.MailboxUsername, mail.Owner.MailboxDomainName, this._spamFoldername + "/" + asciiName +  ".EML");
					while (true)
					{
						try
						{
							oADORecord.MoveRecord("",dest,"","",MoveRecordOptionsEnum.adMoveUnspecified,false);
							break;
						}
						catch (System.Runtime.InteropServices.COMException ex) 
						{
							// On this COM error code, an "x" is inserted before the extension and
							// the move is retried: "Offer.EML", then "Offerx.EML", then
							// "Offerxx.EML". Any other exception leaves the loop and is logged
							// below.
							if (ex.ErrorCode == -2146824557)
							{
								dest = dest.Remove(dest.Length - 4,4);
								dest += "x.EML";
							}
							else
							{
								throw ex;
							}
						}
					}

					oADORecord.Close();
				}
				catch (Exception execution)
				{
					error = true;
					ExceptionManager.Publish(execution, ServerConfiguration.ExceptionDetails);
				}
				finally
				{
					if (adoConnection.State != 0)
						adoConnection.Close();
				}

			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex, ExceptionLogLevel.Important, ServerConfiguration.ExceptionDetails);
			}
			finally
			{
				_adoConnections.Release();
			}

			// The retry happens after the slot is released, because CreateSPAMfolder and the
			// recursive call each request their own slot.
			if (createSPAMfolder)
			{
				if (error)
				{
                    try
                    {
                        this.CreateSPAMfolder(mail.Owner.MailboxUsername, mail.Owner.MailboxDomainName);
                        this.BlockMessage(ref message, false);
                    }
                    catch (Exception ex1)
                    {
                        ExceptionManager.Publish(ex1, ExceptionLogLevel.Medium, ServerConfiguration.ExceptionDetails);
                    }
				}
			}
		}

		/// <summary>
		/// filterName becomes the prefix segment of the stored field names.
		/// </summary>
		public void SetFilterProperties(string filterName, IUser user, StringDictionary properties)
		{

			this.SetUserMessageProperties(user.MailboxUsername, user.MailboxDomainName, filterName, properties);
		}

		public StringDictionary GetFilterProperties(string filterName, IUser user)
		{
			return this.GetUserMessageProperties(user.MailboxUsername, user.MailboxDomainName, filterName);
		}

		/// <summary>
		/// Pushes the user's current filter and toolbar flags to the hidden configuration message,
		/// creating the spam folder first if needed.
		/// </summary>
		public void UpdateUserState(IUser user)
		{
			this.SetUserMessage(user.MailboxUsername, user.MailboxDomainName, user.FilterEnabled, user.ToolbarEnabled);
		}
	
		/// <summary>
		/// Module identity values are fixed and rebuilt on each call.
		/// </summary>
		Guid PellaLor.Enterprise.Interface.IModule.ModuleGUID
		{
			get
			{
				return Guid.Parse("{E000835D-EEFB-41e2-AFEA-D77C7795C78D}");
			}
		}

	
		string PellaLor.Enterprise.Interface.IModule.ModuleShortName
		{
			get
			{
				return "MSEXSM";
			}
		}

		string PellaLor.Enterprise.Interface.IModule.ModuleDescription
		{
			get
			{
				return "Microsoft Exchange Server Module for PellaLor Enterprise";
			}
		}

		string PellaLor.Enterprise.Interface.IModule.ModuleFullName
		{
			get
			{
				return "Microsoft Exchange Server Module";
			}
		}
		#endregion
		#region IDisposable Members

		/// <summary>
		/// Only undoes the remoting publication made in the constructor.
		/// </summary>
		public void Dispose()
		{
			this.UnPublishRemoting();
		}

		#endregion

		#region MarshalByRefObject Members

		public override object InitializeLifetimeService()
		{
			// overrides lifetime service which ensures the object is kept alive forever!
			return null;
		}

		#endregion
	}
}
