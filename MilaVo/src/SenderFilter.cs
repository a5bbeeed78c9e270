using System;
using System.Data;
using System.Net.Sockets ;
using System.Collections.Specialized ;
using PellaLor.Enterprise.Interface;
using Microsoft.Win32;

namespace PellaLor.Enterprise.Filter
{
	/// <summary>
	/// Scans an email message with Sender Filter
	/// </summary>
	public class SenderFilter : PellaLor.Enterprise.Interface.SPAMfilter
	{
		#region Assembly field declarations
		/// <summary>
		/// Registry root url for this module
		/// </summary>
		internal const string	SW_REGISTRY_ROOT="Software\\PellaLor\\Enterprise\\Modules\\SF\\{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}";
		/// <summary>
		/// Updates the processed counter
		/// </summary>
		void UpdateProcessed()
		{
			RegistryKey regKey;
			long lResult;
			
			regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT,true);

			if(regKey==null)
			{
				Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT).Close();
				// The retry reopens the key that has just been created. It recurses for as long as
				// OpenSubKey keeps returning null.
				UpdateProcessed();
				return;
			}

			// A missing value counts as 0, so the first message stores 1. The count is read and
			// written without locking, so simultaneous calls can lose increments.
			lResult=Convert.ToInt64(regKey.GetValue("Processed",0));//result
			lResult++;
			regKey.SetValue("Processed",lResult);

			regKey.Close();
		}
		
		/// <summary>
		/// Updates the blocked counter
		/// </summary>
		void UpdateBlocked()
		{
			RegistryKey regKey;
			long lResult;
			
			regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT,true);

			if(regKey==null)
			{
				Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT).Close();
				UpdateBlocked();
				return;
			}

			lResult=Convert.ToInt64(regKey.GetValue("Blocked",0));//result
			lResult++;
			regKey.SetValue("Blocked",lResult);
			
			regKey.Close();
		}

		/// <summary>
		/// Holds global whitelisted emails
		/// </summary>
		private string[] _globalWhiteListEmail=new string[]{};

		/// <summary>
		/// Holds global whitelisted domains
		/// </summary>
		private string[] _globalWhiteListDomain=new string[]{};
		
		/// <summary>
		/// Holds global blacklisted emails
		/// </summary>
		private string[] _globalBlackListEmail=new string[]{};
		
		/// <summary>
		/// Holds global blacklisted domains
		/// </summary>
		private string[] _globalBlackListDomain=new string[]{};

		/// <summary>
		/// Shared by every Sort and BinarySearch call, so matching is case-insensitive and stays
		/// consistent with the sort order.
		/// </summary>
		private System.Collections.CaseInsensitiveComparer _comparer=new System.Collections.CaseInsensitiveComparer();

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Simple constructor
		/// </summary>
		public SenderFilter()
		{
			//Loading settings from the system state
			LoadSettings();
		}
		
		/// <summary>
		/// Loads settings from registry
		/// </summary>
		private void LoadSettings()
		{
			RegistryKey regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);

			if(regKey!=null)
			{
				// A value is loaded only when present. Otherwise the list keeps its current
				// contents, which is empty on first load.
				if(regKey.GetValue("GWLE")!=null)
					//Get global white list email
					this._globalWhiteListEmail=Convert.ToString(regKey.GetValue("GWLE","")).Split(new char[]{','});

				if(regKey.GetValue("GWLD")!=null)
					//Get global white list domain
					this._globalWhiteListDomain=Convert.ToString(regKey.GetValue("GWLD","")).Split(new char[]{','});

				if(regKey.GetValue("GBLE")!=null)
					//Get global blacklist
					this._globalBlackListEmail=Convert.ToString(regKey.GetValue("GBLE","")).Split(new char[]{','});

				if(regKey.GetValue("GBLD")!=null)
					//Get global blacklist
					this._globalBlackListDomain=Convert.ToString(regKey.GetValue("GBLD","")).Split(new char[]{','});

				regKey.Close();
			}

			// The global lists must stay sorted with _comparer for the BinarySearch calls in
			// FilterMessage. Any new assignment to these arrays has to be followed by these sorts.
			Array.Sort(this._globalWhiteListEmail,this._comparer);
			Array.Sort(this._globalWhiteListDomain,this._comparer);
			Array.Sort(this._globalBlackListEmail,this._comparer);
			Array.Sort(this._globalBlackListDomain,this._comparer);
		}

		#endregion
		
		#region Methods overriding the base class
		public override FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref StringDictionary filterProperties)
		{
			//Update processed
			UpdateProcessed();

			string email=message.SenderEmail.ToLower();

			// A message with an empty sender address is blocked (moved to the spam folder) and
			// counted before any list is consulted.
			if(email=="")
			{
				//Update blocked
				UpdateBlocked();

				return FILTER_MESSAGE_RESPONSE.adBlock;
			}

			string domain=email.Substring(email.IndexOf("@")+1).ToLower();

			// Per-user lists arrive as comma-separated strings in filterProperties. A missing key
			// leaves an empty array, which never matches.
			string[] userWhiteListEmail=new string[]{};
			if(filterProperties.ContainsKey("UWLE"))
				//Get user white list email
				userWhiteListEmail=filterProperties["UWLE"].Split(new char[]{','});

			string[] userWhiteListDomain=new string[]{};
			if(filterProperties.ContainsKey("UWLD"))
				//Get user white list domain
				userWhiteListDomain=filterProperties["UWLD"].Split(new char[]{','});
			
			string[] userBlackListEmail=new string[]{};
			if(filterProperties.ContainsKey("UBLE"))
				//Get user black list email
				userBlackListEmail=filterProperties["UBLE"].Split(new char[]{','});

			string[] userBlackListDomain=new string[]{};
			if(filterProperties.ContainsKey("UBLD"))
				//Get user black list domain
				userBlackListDomain=filterProperties["UBLD"].Split(new char[]{','});

			// BinarySearch below only works on arrays sorted with the same comparer, so each user
			// list is sorted here with _comparer before any lookup.
			Array.Sort(userWhiteListEmail,this._comparer);
			Array.Sort(userWhiteListDomain,this._comparer);
			Array.Sort(userBlackListEmail,this._comparer);
			Array.Sort(userBlackListDomain,this._comparer);

			// Global blacklist is checked first, so a sender on both global lists is blocked
			// unless the recipient whitelists it. A user whitelist entry overrides a global block,
			// and a user blacklist entry overrides a global allow.
			if(Array.BinarySearch(this._globalBlackListEmail,email,this._comparer)>-1 || Array.BinarySearch(this._globalBlackListDomain,domain,this._comparer)>-1)
			{
				if(Array.BinarySearch(userWhiteListEmail,email,this._comparer)>-1 || Array.BinarySearch(userWhiteListDomain,domain,this._comparer)>-1)
					//The message should be delivered
					return FILTER_MESSAGE_RESPONSE.adIgnore;

				//Update blocked
				this.UpdateBlocked();

				return FILTER_MESSAGE_RESPONSE.adBlock;
			}
			else if(Array.BinarySearch(this._globalWhiteListEmail,email,this._comparer)>-1 || Array.BinarySearch(this._globalWhiteListDomain,domain,this._comparer)>-1)
			{
				if(Array.BinarySearch(userBlackListEmail,email,this._comparer)>-1 || Array.BinarySearch(userBlackListDomain,domain,this._comparer)>-1)
				{
					//Update blocked
					this.UpdateBlocked();

					return FILTER_MESSAGE_RESPONSE.adBlock;
				}

				return FILTER_MESSAGE_RESPONSE.adIgnore;
			}
			else //the sender isn't on global white list
			{
				// For a sender on neither global list, the user blacklist is checked before the
				// user whitelist, so an address on both is blocked.
				if(Array.BinarySearch(userBlackListEmail,email,this._comparer)>-1 || Array.BinarySearch(userBlackListDomain,domain,this._comparer)>-1)
				{
					//Update blocked
					this.UpdateBlocked();

					return FILTER_MESSAGE_RESPONSE.adBlock;
				}
				
				
				if(Array.BinarySearch(userWhiteListEmail,email,this._comparer)>-1 || Array.BinarySearch(userWhiteListDomain,domain,this._comparer)>-1)
					//The message should be delivered
					return FILTER_MESSAGE_RESPONSE.adIgnore;
				else
					//The sender isn't on your whitelist...
					return FILTER_MESSAGE_RESPONSE.adUnspecified;
			}
		}
		#endregion

		#region Properties overriding the base class
		public override Guid ModuleGUID
		{
			// Must match the GUID at the end of SW_REGISTRY_ROOT.
			get{return new Guid("{6A87ADB0-C5AD-48cf-963D-C14F71732C5F}");}
		}
		
		public override string ModuleShortName
		{
			get{return "SfSf";}
		}

		public override string ModuleFullName
		{
			get{return "PellaLor Sender filter";}
		}
		
		public override string ModuleDescription
		{
			get{return "Filters messages based on sender and white/black lists";}
		}
		
		public override string FilterAdmin
		{
			// Assembly-qualified type name of the administration class, in "type,assembly" form.
			get{return "PellaLor.Enterprise.Filter.SenderFilterAdmin,MilaVo";}
		}
		#endregion
		
		#region Public methods overriding the base class
		public override DataSet GetFilterSettings()
		{
			DataSet ds=new DataSet();

			DataTable dtSettings=new DataTable();
			dtSettings.BeginInit();
			dtSettings.Columns.Add(new DataColumn("GWLE",typeof(string)));
			dtSettings.Columns.Add(new DataColumn("GWLD",typeof(string)));
			dtSettings.Columns.Add(new DataColumn("GBLE",typeof(string)));
			dtSettings.Columns.Add(new DataColumn("GBLD",typeof(string)));
			dtSettings.EndInit();

			ds.Tables.Add(dtSettings);

			DataRow dr=dtSettings.NewRow();

			RegistryKey regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);

			if(regKey!=null)
			{
				dr["GWLE"]=regKey.GetValue("GWLE","").ToString();
				dr["GWLD"]=regKey.GetValue("GWLD","").ToString();
				dr["GBLE"]=regKey.GetValue("GBLE","").ToString();
				dr["GBLD"]=regKey.GetValue("GBLD","").ToString();
				regKey.Close();
			}

			dtSettings.BeginLoadData ();
			dtSettings.Rows.Add (dr);
			dtSettings.EndLoadData ();
			dtSettings.AcceptChanges ();

			return ds;
		}

		public override void SetFilterSettings(DataSet newSettings)
		{
			// Nothing is changed when there is no settings row. Only the first row of the first
			// table is read.
			if(newSettings == null || newSettings.Tables.Count == 0 || newSettings.Tables[0].Rows.Count == 0)
				return;
			
			RegistryKey regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT,true);

			if(regKey==null)
			{
				regKey=Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT);
				regKey.Close();
				// Creates the key, then runs again so the values are written through a writable
				// handle.
				SetFilterSettings(newSettings);
				return;
			}
			
			DataRow row=newSettings.Tables[0].Rows[0];

			// Null columns are stored as empty strings. On reload, "" splits into one empty entry,
			// which matches only an empty sender or domain.
			regKey.SetValue("GWLE",(row.IsNull ("GWLE")==false)?row["GWLE"].ToString():"");
			regKey.SetValue("GWLD",(row.IsNull ("GWLD")==false)?row["GWLD"].ToString():"");
			regKey.SetValue("GBLE",(row.IsNull ("GBLE")==false)?row["GBLE"].ToString():"");
			regKey.SetValue("GBLD",(row.IsNull ("GBLD")==false)?row["GBLD"].ToString():"");
			regKey.Close();

			//reload the settings in the filter
			LoadSettings();
		}

		public override DataSet GetFilterStatistics()
		{
			DataSet ds=new DataSet();
			
			DataTable dtStatistics=new DataTable();
			dtStatistics.BeginInit();
			dtStatistics.Columns.Add("Processed",typeof(Int64));
			dtStatistics.Columns.Add("Blocked",typeof(Int64));
			dtStatistics.EndInit();
			
			DataRow dr=dtStatistics.NewRow();
			// Defaults to zero, so the statistics always hold one row even when the registry key
			// does not exist.
			dr[0]=0;dr[1]=0;

			RegistryKey regKey=Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);

			if(regKey!=null)
			{
				dr[0]=Convert.ToInt64(regKey.GetValue("Processed",0));
				dr[1]=Convert.ToInt64(regKey.GetValue("Blocked",0));
				regKey.Close();
			}

			dtStatistics.BeginLoadData ();
			dtStatistics.Rows.Add (dr);
			dtStatistics.EndLoadData ();
			dtStatistics.AcceptChanges ();
			ds.Tables.Add(dtStatistics);
			return ds;
		}
		#endregion

		#region Overriding the .NET framework
		/// <summary>
		/// Makes the class be never deallocated
		/// </summary>
		/// <returns>Always null so the class never expires</returns>
		public override object InitializeLifetimeService()
		{
			//I want this class to be never deallocated. That could be a potential performance problem
			return null;
		}
		#endregion
	}
}
