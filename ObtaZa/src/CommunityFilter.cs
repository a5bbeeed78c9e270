/*
 * Implements a spam filter module that scores each message through a late-bound COM component
 * created from the ProgID "PellaLor.Filter" and blocks the message when the score reaches a
 * threshold kept in the registry. The threshold is read in the constructor and read again after
 * SetFilterSettings writes it, so the running filter follows the saved setting. Counters for
 * processed, blocked, user-blocked and user-unblocked messages are values under SW_REGISTRY_ROOT:
 * IncrementStats raises them and GetFilterStatistics reads them back. Client "block" and "unblock"
 * requests are passed to the same component as votes of +100 and -100.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Collections.Specialized;
using PellaLor.Enterprise.Interface;
using Microsoft.Win32;
using System.Reflection;

namespace PellaLor.Enterprise.Filter
{
	public class CommunityFilter : PellaLor.Enterprise.Interface.SPAMfilter
	{
		/// <summary>
		/// Key that holds the statistics counters; the GUID in the path is the same one ModuleGUID
		/// returns.
		/// </summary>
		internal const string SW_REGISTRY_ROOT				= @"Software\PellaLor\Enterprise\Modules\SF\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}";
		/// <summary>
		/// Key whose "Filter" value holds the threshold. LoadSettings and GetFilterSettings read it
		/// and SetFilterSettings writes it.
		/// </summary>
		internal const string SW_REGISTRY_ROOT2				= @"Software\PellaLor\Thresholds";

		/// <summary>
		/// Score at or above which a message is blocked. The default of 50 stays in use until the
		/// registry supplies a value, and 0 turns blocking off.
		/// </summary>
		private int _filterThreshold						= 50;
		/// <summary>
		/// Cached type and instance, used only by ProcessClientMessages. FilterMessage creates its
		/// own instance on each call.
		/// </summary>
		private System.Type _mailRaterType					= null;
		private object _mailRaterObject						= null;

		public CommunityFilter()
		{
			LoadSettings();
		}

		private void LoadSettings()
		{
			// The key is opened read-only. If the key or the "Filter" value is missing, the
			// current threshold is left unchanged.
			RegistryKey key	= Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2);
			if (key!=null)
			{
				if (key.GetValue("Filter")!=null)
				{
					_filterThreshold	= Convert.ToInt32(key.GetValue("Filter", 50));
				}
				key.Close();
			}
		}

		private void UpdateProcessed()
		{
			IncrementStats("Processed");
		}

		private void UpdateBlocked()
		{
			IncrementStats("Blocked");
		}

		private void IncrementStats(string statisticsName)
		{
			// The key is opened writable. If it does not exist, it is created and the method calls
			// itself so that the increment runs against the new key.
			RegistryKey key	= Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);
			if (key==null)
			{
				Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT).Close();
				IncrementStats(statisticsName);
				return;
			}
			// A counter that does not exist yet reads as 0, so the first call writes 1.
			long val	= Convert.ToInt64(key.GetValue(statisticsName, 0));
			key.SetValue(statisticsName, val + 1);
			key.Close();
		}

		#region Implementation of PellaLor.Enterprise.Interface.IModule
		/// <summary>
		/// The method must return the GUID of the modules that uniquely identifies a module.
		/// </summary>
		public override Guid	ModuleGUID
		{
			get	{	return new Guid("{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}");	}
		}

		/// <summary>
		/// The method must return a short name of the Filter (7 char max).
		/// </summary>
		public override string	ModuleShortName
		{
			get	{	return "SfCf";	}
		}

		/// <summary>
		/// The method must return the full name of the Filter (max 50 char).
		/// </summary>
		public override string	ModuleFullName
		{
			get	{	return "PellaLor Community filter";	}
		}

		/// <summary>
		/// The method must return a brief description of the Filter.
		/// </summary>
		public override string	ModuleDescription
		{
			get	{	return "Filters messages based on messages blocked by other PellaLor community users.";	}
		}

		/// <summary>
		/// Returns the type name of the web admin control for this filter.
		/// </summary>
		public override string	FilterAdmin
		{
			// Type name followed by assembly name, pointing at the CommunityFilterAdmin control in
			// the ObtaZa assembly.
			get {	return "PellaLor.Enterprise.Filter.CommunityFilterAdmin,ObtaZa";	}
		}
		#endregion
	

		#region Implementation of PellaLor.Enterprise.Interface.IFilterModule
		public override System.Data.DataSet GetFilterSettings()
		{
			// Builds one table with a single int column "FilterTreshold" and one row. The admin
			// control and SetFilterSettings use the same spelling of that column name.
			DataSet ds			= new DataSet();
			DataTable dt		= new DataTable();
			dt.BeginInit();
			dt.Columns.Add(new DataColumn("FilterTreshold", typeof(int)));
			dt.EndInit();
			ds.Tables.Add(dt);

			DataRow row	= dt.NewRow();
			// Without the key, the column stays DBNull, and CommunityFilterAdmin_Load then selects
			// no button.
			RegistryKey key		= Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2);
			if (key!=null)
			{
				row["FilterTreshold"]	= Convert.ToInt32(key.GetValue("Filter", 50));
				key.Close();
			}

			dt.BeginLoadData();
			dt.Rows.Add(row);
			dt.EndLoadData();
			dt.AcceptChanges();
			return ds;
		}

		/// <summary>
		/// Update the settings assosiated with the filter
		/// </summary>
		/// <param name="newSettings">New settings</param>
		public override void SetFilterSettings(System.Data.DataSet newSettings)
		{
			// A null or empty DataSet leaves the registry untouched.
			if (newSettings == null || newSettings.Tables.Count == 0 || newSettings.Tables[0].Rows.Count == 0) 
			{	
				return;
			}

			RegistryKey key	= Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT2, true);
			if (key==null)
			{
				// The key is created and closed, and the recursive call then finds it and writes
				// the value.
				key	= Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT2);
				key.Close();

				SetFilterSettings(newSettings);
				return;
			}

			DataRow row	= newSettings.Tables[0].Rows[0];
			// A null column is stored as 50. Otherwise the column must hold a boxed int for the
			// cast to succeed.
			key.SetValue("Filter", row.IsNull("FilterTreshold")?50:(int)row["FilterTreshold"]);
			key.Close();
			// Reloading makes _filterThreshold take the new value immediately.
			LoadSettings();
		}

		#endregion

		#region Implementation of IMailFilter
		public override PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE FilterMessage(ref PellaLor.Enterprise.Interface.IMailMessage message, ref System.Collections.Specialized.StringDictionary filterProperties)
		{
			// The message is counted before scoring, so Processed also includes messages whose
			// scoring throws.
			UpdateProcessed();
			try
			{
				System.Type						mailRaterType;
				object								mailRaterObject;
				long								msgRating;

				// A new COM instance is created for every message. Score receives the raw original
				// message and true, and its result is converted to long.
				mailRaterType	= System.Type.GetTypeFromProgID("PellaLor.Filter");
				mailRaterObject = System.Activator.CreateInstance(mailRaterType);
				msgRating		= Convert.ToInt64(mailRaterType.InvokeMember("Score", BindingFlags.InvokeMethod, null, mailRaterObject, new object[] {message.OrginalMessage, true }));
				// The comparison is inclusive: with threshold 50, a score of 50 blocks. A
				// threshold of 0 (the Disable preset) blocks nothing.
				if (_filterThreshold>0 && msgRating>=_filterThreshold)
				{
					UpdateBlocked();
					return PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adBlock;
				}
			}
			catch (Exception e)
			{
				// Any failure is logged and the message falls through to adUnspecified, so an
				// error never blocks mail.
				ExceptionManager.Publish(new Exception("Community filter failure", e), ExceptionLogLevel.Important);
			}

			return PellaLor.Enterprise.Interface.FILTER_MESSAGE_RESPONSE.adUnspecified;
		}
		#endregion

		#region IClientPlugInFilter
		public override void ProcessClientMessages(ref PellaLor.Enterprise.Interface.IMailMessage message, ref string clientMessage, ref StringDictionary filterProperties)
		{
			int vote = 0;
			// The match ignores case. Any other text leaves vote at 0, so nothing is sent to the
			// component and nothing is counted.
			if (clientMessage.ToLower() == "unblock")
			{
				vote = -100;
			}

			if (clientMessage.ToLower() == "block")
			{
				vote = 100;
			}

			if (vote != 0)
			{
				try
				{
					// The type and the instance are created once and then reused for all later
					// votes on this object.
					if (_mailRaterType == null)
					{
						_mailRaterType = System.Type.GetTypeFromProgID("PellaLor.Filter");
					}

					if (_mailRaterObject == null && _mailRaterType != null)
					{
						_mailRaterObject = System.Activator.CreateInstance(_mailRaterType);
					}

					// The message text is sent with a line break in front of it, together with the
					// +100 or -100 vote.
					_mailRaterType.InvokeMember("Vote", BindingFlags.InvokeMethod, null, _mailRaterObject, new object[] { Environment.NewLine + message.OrginalMessage, vote });					

					// A counter is raised only after Vote returns without throwing.
					if (vote > 0) IncrementStats("User blocked");
					else IncrementStats("User unblocked");
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(new Exception("Community filter failure", e), ExceptionLogLevel.Important);
				}
			}
		}
		#endregion

		#region Implementation of ISPAMfilterStatistics
		/// <summary>
		/// Returns the filter statistics counters.
		/// </summary>
		public override System.Data.DataSet GetFilterStatistics()
		{
			DataSet ds			= new DataSet();
			DataTable dt		= new DataTable();

			dt.BeginInit();
			dt.Columns.Add("Processed", typeof(long));
			dt.Columns.Add("Blocked", typeof(long));
			dt.Columns.Add("User blocked", typeof(long));
			dt.Columns.Add("User unblocked", typeof(long));
			dt.EndInit();

			DataRow row		= dt.NewRow();
			// If the statistics key does not exist, Processed and Blocked report 0.
			row[0]		= 0;
			row[1]		= 0;
			RegistryKey key	= Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT);
			if (key!=null)
			{
				// A counter that is missing from the key reads as 0.
				row[0]		= Convert.ToInt64(key.GetValue("Processed", 0));
				row[1]		= Convert.ToInt64(key.GetValue("Blocked", 0));
				row[2]		= Convert.ToInt64(key.GetValue("User blocked", 0));
				row[3]		= Convert.ToInt64(key.GetValue("User unblocked", 0));
				key.Close();
			}

			dt.BeginLoadData();
			dt.Rows.Add(row);
			dt.EndLoadData();
			dt.AcceptChanges();
			ds.Tables.Add(dt);
			return ds;
		}
		#endregion

		#region Must override methods, they should not be altered
		/// <summary>
		/// Returns null to give the object an infinite remoting lifetime.
		/// </summary>
		/// <returns>Null for an infinite lifetime</returns>
		public override object InitializeLifetimeService()
		{
			// A null lease means the remoting infrastructure never expires this object.
			return null;
		}
		#endregion

	}
}
