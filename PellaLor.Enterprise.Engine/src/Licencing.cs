/*
 * Manages product-key licensing for the engine. It reads installation identity values from the
 * local machine registry and loads the stored keys, then contacts a licence server once at
 * construction and again every hour on a timer. Each server call sends connection details carrying
 * a fresh GUID nonce, and a reply is accepted only if its verification equals Framework.Hasish of
 * that nonce plus the identity. A successful logon replaces the key collection with the server's
 * keys, saves them, and compares the licensed mailbox total with the number of filter-enabled
 * users. Failed exchanges raise a static counter; past five failures, the keys are cleared and the
 * engine is stopped.
 */
using System;
using Microsoft.Win32;
using System.Data;
using System.Timers;
using System.Reflection;

namespace PellaLor.Enterprise
{
	internal sealed class Licencing : IDisposable
	{
		private const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Licencing";
		private const string SW_REGISTRY_ROOT2 = @"Software\PellaLor\Installation";
		private const string SW_REGISTRY_ROOT3 = @"Software\PellaLor\Enterprise\Settings";

		private static Licencing _instance = null;
		private string _identity = "";
		private string _machineIdentity = "";
		private string _email = "";
		private string _licenceServer = "";

		/// <summary>
		/// Static, so failures accumulate across instances and hourly calls; once it is above five,
		/// every further failure clears the keys and stops the engine again.
		/// </summary>
		private static int Check_Error_Count = 0;
		/// <summary>
		/// Static count of licence shortfalls detected; filtering is disabled on every fourth one,
		/// after which the count restarts at zero.
		/// </summary>
		private static int Licence_Error_Count = 0;
		
		private Timer _logonTimer = null;
		
		private Engine _engineReference = null;
		private ProductKeyCollection _productKeys = new ProductKeyCollection();
		
		/// <summary>
		/// Load failures are logged and swallowed, so the timer and the first logon still run even
		/// when the identity values are empty.
		/// </summary>
		public Licencing(ref Engine engineReference)
		{
			_engineReference = engineReference;

			if (_instance == null)
				_instance = this;

			if (_instance != null && engineReference != null)
				_instance = this;
			
			try
			{
				// Must run before LoadKeys, because it fills the identity and machine identity
				// that the keys are loaded with.
				LoadConfg();

				_productKeys.LoadKeys(_identity, _machineIdentity);
			}
			catch (Exception e)
			{
				ExceptionManager.PublishMessage(e.Message, System.Diagnostics.EventLogEntryType.Warning);
				ExceptionManager.Publish(e, ExceptionLogLevel.Important);
			}

			this._logonTimer = new Timer();
			// 3,600,000 ms = 60 × 60 × 1000, one hour; AutoReset makes the Elapsed handler repeat
			// at that interval.
			this._logonTimer.Interval = 3600000;//1 hr
			this._logonTimer.AutoReset = true;
			this._logonTimer.Elapsed += new ElapsedEventHandler(this.Execute_Login);
			this._logonTimer.Start();
			
			try
			{
				// Logon can throw through CommunicationsError; catching it here lets construction
				// complete.
				Logon();
           		}
			catch(Exception ex)
			{
				ExceptionManager.PublishMessage("Failed to logon.\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
			}
		}
		
		/// <summary>
		/// Each of the four values must be present and non-empty, or a generic exception is thrown.
		/// After that, if Register is not 2 (an absent value reads as 1), registration is
		/// confirmed, and 2 is stored only on a 200 reply, so the confirmation is attempted again
		/// at the next construction.
		/// </summary>
		private void LoadConfg()
		{
			RegistryKey rSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2);

			if(rSubKey == null)
			{
				throw new Exception("Registry coruption or installation failure");
			}

			this._identity = rSubKey.GetValue("Identity", "") as string;
			if(this._identity == "")
			{
				throw new Exception("Registry coruption or installation failure");
			}
			this._machineIdentity = rSubKey.GetValue("MachineKey", "") as string;
			if(this._machineIdentity == "")
			{
				throw new Exception("Registry coruption or installation failure");
			}
			this._licenceServer = rSubKey.GetValue("Connect", "") as string;
			if(this._licenceServer == "")
			{
				throw new Exception("Registry coruption or installation failure");
			}
			this._email = rSubKey.GetValue("Email", "") as string;
			if(this._email == "")
			{
				throw new Exception("Registry coruption or installation failure");
			}
			
			rSubKey.Close();
			
			// Reopened writable because the earlier handle was opened read-only.
			rSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2, true); 
			if(Convert.ToInt32(rSubKey.GetValue("Register", 1)) != 2 && ConfirmRegistration() == 200)
			{
				rSubKey.SetValue("Register", 2);
			}
		}

		/// <summary>
		/// A server refusal comes back as a user-facing message. A verification mismatch goes to
		/// CommunicationsError, which throws, so that case reaches the caller as an exception.
		/// </summary>
		public string AddProductKey(string productKey)
		{
			//try to connect to the licence server and download this product key
			PellaLor.Enterprise.SFConnect.ConnectionDetails cd = CreateConnectionDetails();
			PellaLor.Enterprise.SFConnect.PellaLorEnterpriseConnection conn = new PellaLor.Enterprise.SFConnect.PellaLorEnterpriseConnection();
			conn.Url = _licenceServer;
			SFConnect.AddProductKey_Result response = conn.AddProductKey(productKey, cd);

			//validate proof of data
			if(response.Connection.Verification != Framework.Hasish(cd.Verificaition + this._identity))
			{
				CommunicationsError();
				return "Communication error, please try again later.";
			}

			if(response.Connection.ReturnCode != 200)
			{
				ExceptionManager.PublishMessage("Failed to confirm registration\n" + response.Connection.ReturnMessage, System.Diagnostics.EventLogEntryType.Warning);
				System.Diagnostics.Trace.WriteLine(response.Connection.ReturnMessage);
				return "Failed to confirm registration. \n" + response.Connection.ReturnMessage;
			}

			//Add it to the local collection
			ProductKeys.Add(ProductKeyCollection.FromSumKey(response.Key.Key, response.Key.Verification, _identity, _machineIdentity));
			ProductKeys.SaveKeys(_identity, _machineIdentity);
			
			//Store customer id
			RegistryKey rkSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2, true);
			if(rkSubKey != null)
			{
				rkSubKey.SetValue("CustomerID", response.CustomerID);
				rkSubKey.Close();
			}

			return "New product key added.";
		}
		
		/// <summary>
		/// Get offline product keys
		/// </summary>
		public ProductKeyCollection ProductKeys
		{
			get
			{
				return _productKeys;
			}
		}
		
		
		/// <summary>
		/// Confirm registration
		/// </summary>
		public int ConfirmRegistration()
		{
			// Sends registration, installation and product details, and returns the server's
			// return code. A non-200 code is logged and still returned to the caller.
			SFConnect.Registration info = new SFConnect.Registration();

			RegistryKey rSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2);
			info.Company = rSubKey.GetValue("Company", "").ToString();
			info.Contact = rSubKey.GetValue("Contact", "").ToString();
			info.Email = rSubKey.GetValue("Email", "").ToString();
			rSubKey.Close();

			SFConnect.Registration_Installation installation = new SFConnect.Registration_Installation();
			installation.Identity = _identity;
			installation.MachineIdentity = _machineIdentity;
			installation.MailServer = "Microsoft Exchange Server";
			rSubKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Setup");
			if (rSubKey != null)
			{
				// "0" is used when the value is absent; if the key itself is missing, the version
				// field is left unset.
				installation.MailServerVersion = rSubKey.GetValue("Services Version", "0").ToString();
				rSubKey.Close();
			}
			rSubKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
			installation.WindowsOS = rSubKey.GetValue("ProductName", "").ToString();
			installation.WindowsVersion = rSubKey.GetValue("CurrentVersion").ToString();
			rSubKey.Close();

			SFConnect.Registration_Product product = new SFConnect.Registration_Product();
			DataSet dsFilters = _engineReference.GetFilters();
			product.ModuleFilterGuids = "";
			// Each ModuleGUID gets a trailing comma, e.g. rows A and B give "A,B,", which the trim
			// below turns into "A,B". An empty table leaves "".
			foreach(DataRow row in dsFilters.Tables[0].Rows)
			{
				product.ModuleFilterGuids += row["ModuleGUID"].ToString() + ",";
			}
			//remove last ,
			if(product.ModuleFilterGuids.EndsWith(","))
			{
				product.ModuleFilterGuids = product.ModuleFilterGuids.Remove(product.ModuleFilterGuids.Length - 1, 1);
			}
			
			product.ModuleMailServer = _engineReference.MailServer.ModuleFullName;
			product.ModuleMailServerVersion = Assembly.GetAssembly(_engineReference.MailServer.GetType()).GetName().Version.ToString(4);
			
			product.ModuleUserDirectory = _engineReference.UserDirectory.ModuleFullName;
			product.ModuleUserDirectoryVersion = Assembly.GetAssembly(_engineReference.UserDirectory.GetType()).GetName().Version.ToString(4);

			rSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT3);
			product.ProductName = rSubKey.GetValue("Name", "").ToString();
			rSubKey.Close();

			// This is the version of the assembly whose code called this method, so it depends on
			// the caller.
			product.ProductVersion = Assembly.GetCallingAssembly().GetName().Version.ToString(4);

			SFConnect.ConnectionDetails cd = CreateConnectionDetails();

			SFConnect.PellaLorEnterpriseConnection conn = new PellaLor.Enterprise.SFConnect.PellaLorEnterpriseConnection();
			conn.Url = _licenceServer;
			PellaLor.Enterprise.SFConnect.Connection_Result result = conn.ConfirmRegistration(info, installation, product, cd);
			
			//validate original proof of data
			if(result.Verification != Framework.Hasish(cd.Verificaition + this._identity))
			{
				CommunicationsError();
				return -1000;
			}

			if(result.ReturnCode != 200)
			{
				ExceptionManager.PublishMessage("Failed to confirm registration\n" + result.ReturnMessage, System.Diagnostics.EventLogEntryType.Warning);
				System.Diagnostics.Trace.WriteLine(result.ReturnMessage);
			}
			return result.ReturnCode;
		}


		/// <summary>
		/// Simple logon to licence engine, will disable engine if the licences are being abused.
		/// </summary>
		private void Logon()
		{
			SFConnect.PellaLorEnterpriseConnection conn = new PellaLor.Enterprise.SFConnect.PellaLorEnterpriseConnection();
			conn.Url = _licenceServer;
			SFConnect.Logon_Result res = null;

			SFConnect.ConnectionDetails cd = CreateConnectionDetails();
			try
			{
				// Any exception from the call is counted by CommunicationsError, which then throws
				// its own exception.
				res = conn.Logon(cd);
			}
			catch(Exception e)
			{
				CommunicationsError(e);
				return;
			}

			if(res == null)
			{
				CommunicationsError(new Exception("Invalid respose from server"));
			}
			
			////////////////////////SECURITY///////////////////////
			//validate proof of data
			if(res.Connection.Verification != Framework.Hasish(cd.Verificaition + _identity))
			{
				CommunicationsError();
				return;
			}

			if(res.Connection.ReturnCode != 200)
			{
				ExceptionManager.PublishMessage("Server error:\n" + res.Connection.ReturnCode.ToString() + ":" + res.Connection.ReturnMessage, System.Diagnostics.EventLogEntryType.Warning);
				return;
			}

			//Update customer ID
			try
			{
				RegistryKey rkSubKey = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2, true);
				if(rkSubKey != null)
				{
					rkSubKey.SetValue("CustomerID", res.CustomerId);
					rkSubKey.Close();
						
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.PublishMessage("Unable to set customer id\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
			}

			// The server list replaces the local keys wholesale; a key held locally but missing
			// from the reply is dropped.
			ProductKeys.Clear();
			foreach(SFConnect.ProductKeyInfo keyInfo in res.Keys)
			{
				ProductKeys.Add(ProductKeyCollection.FromSumKey(keyInfo.Key, keyInfo.Verification, _identity, _machineIdentity));
			}
			ProductKeys.SaveKeys(_identity, _machineIdentity);

			// Reached only after verification, a 200 code and the key refresh have all succeeded.
			ValidateLicenceCount();
		}

		/// <summary>
		/// Sums MailboxCount over the active keys. For example, keys of 50 and 25 give 75; with 80
		/// filter-enabled users, a shortfall of 80 against 75 is reported. Nothing is checked
		/// without an engine.
		/// </summary>
		private void ValidateLicenceCount()
		{
			if(_engineReference == null)
				return;

			ProductKey[] key = ProductKeys.ActiveKeys();
			long licenceCount = 0;

			foreach(ProductKey k in key)
			{
				licenceCount += k.MailboxCount;
			}

			

			if(_engineReference.UserDirectory.FilterEnabledUsers.Length > licenceCount)
			{
				NotEnoughLicencesError(_engineReference.UserDirectory.FilterEnabledUsers.Length, licenceCount);
			}
		}

		private void NotEnoughLicencesError(long activeMailboxes, long licences)
		{
			ExceptionManager.PublishMessage("You have " + activeMailboxes + " LansaVio enabled mailboxes but only " + licences + " licences, please buy more licences", System.Diagnostics.EventLogEntryType.Warning);
			// Pre-increment: the first three shortfalls only log. The fourth also disables
			// mailboxes and resets the count, so the cycle repeats.
			if((++Licence_Error_Count) > 3)//on the 4th time disable several mailboxes
			{
				ExceptionManager.PublishMessage("PellaLor will now disable SPAMfiltering on " + (activeMailboxes - licences) + " mailboxes", System.Diagnostics.EventLogEntryType.Warning);
				DataSet dsUserList = _engineReference.GetUserlist();
				// The rows come back in the table's order. The first (active − licences) enabled
				// rows are switched off, capped at the number of rows; with 80 against 75, rows 0
				// to 4 are disabled.
				DataRow[] rows = dsUserList.Tables[0].Select("FilterEnabled=true");
				for(int i = 0; i < (activeMailboxes - licences); i++)
				{
					if(i >= rows.Length)
						break;
					rows[i]["FilterEnabled"] = false;
				}

				// The change takes effect only once the modified dataset is passed back to the
				// engine.
				_engineReference.UpdateUserlist(dsUserList);


				Licence_Error_Count = 0; 
			}			
		}

		private void CommunicationsError()
		{
			CommunicationsError((Exception)null);
		}

		private void CommunicationsError(Exception e)
		{
			// The counter is incremented before the message is built, so the first failure reads
			// "1".
			ExceptionManager.PublishMessage("Connection to PellaLor licence server failed. This is the " + ++Check_Error_Count + " time.\n\n" + ((e != null) ? e.ToString() : ""), System.Diagnostics.EventLogEntryType.Warning);
			//after more than 5 failures, stop all SPAM processing
			if(Check_Error_Count>5)
			{
				this.ProductKeys.Clear();
				this.ProductKeys.Clear();
			
				//stop the engine
				if(_engineReference != null)
					_engineReference.Stop();

				ExceptionManager.PublishMessage("PellaLor Enterprise failed to validate licences " + Check_Error_Count + " times, spam processing has stopped.", System.Diagnostics.EventLogEntryType.Warning);
			}

			// This exception is always thrown, so code after a call to CommunicationsError does
			// not run and the exception reaches that method's caller.
			throw new Exception("Communication error, server did not deliver the expected content");
		}

		/// <summary>
		/// Each call gets a new nonce in "D" format. Clients is the filter-enabled user count, or 0
		/// without an engine. If reading that count fails, the partly filled details are still
		/// returned.
		/// </summary>
		private PellaLor.Enterprise.SFConnect.ConnectionDetails CreateConnectionDetails()
		{
			PellaLor.Enterprise.SFConnect.ConnectionDetails cd = new PellaLor.Enterprise.SFConnect.ConnectionDetails();
			try
			{
				cd.Identity = this._identity;
				cd.MachineIdentity = this._machineIdentity;
				cd.Email = this._email;

				cd.Verificaition = Guid.NewGuid().ToString("D");
				cd.Clients = 0;

				if(_engineReference != null)
				{
					cd.Clients = _engineReference.UserDirectory.FilterEnabledUsers.Length;
				}
			}
			catch (Exception e)
			{
				ExceptionManager.PublishMessage("Failed to create connection information\n" + e.ToString(), System.Diagnostics.EventLogEntryType.Warning);
			}
			return cd;
		}

		#region IDisposable Members

		/// <summary>
		/// Only stops the hourly timer; any exception from Stop is ignored.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if(_logonTimer != null)
					_logonTimer.Stop();
			}
			catch{}
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Timers
		
		/// <summary>
		/// Every hour this function is called and performs a logon sequence
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Execute_Login(Object sender, ElapsedEventArgs e) 
		{
			try
			{
				Logon();
			}
			catch{}
		}

		#endregion

	}
}
