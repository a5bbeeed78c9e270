/*
 * Brings stored configuration up to date by running numbered, one-time upgrade steps in order and
 * recording how far it got. Execute reads the "runOnceVersion" setting, calls each RunOnce_N from
 * that number upward until it reaches a number with no case, then stores the next number to run.
 * The steps move values out of the registry into the configuration store, rename or rewrite old
 * values, and set a few settings. Later steps can rely on earlier ones: RunOnce_3 adjusts the
 * threshold that RunOnce_0 derives, and RunOnce_5 removes the filter key whose values RunOnce_0
 * renamed.
 */
namespace PellaLor.Enterprise
{
	using System;
	using System.Runtime.Remoting;
	using PellaLor.Enterprise.Configuration;
	using PellaLor.Enterprise.Diagnostics;
	using PellaLor.Enterprise.MailServer;
	using PellaLor.Enterprise.Tools.IO;
	using PellaLor.Enterprise.Tools.Text;

	using Reg = Microsoft.Win32;

	/// <summary>
	/// Static-only holder for the upgrade steps; Execute is the single public entry point.
	/// </summary>
	public class RunOnce
	{
		/// <summary>
		/// Private so the class cannot be instantiated; all members are static.
		/// </summary>
		private RunOnce()
		{
		}

		/// <summary>
		/// Runs the code once when there are changes in the database schema.
		/// </summary>
		public static void Execute()
		{
			// Cleared only by the default case, which ends the loop once the index passes the last
			// known step.
			bool continueLoop = true;
			// Set once any step has completed, so the stored version is only written when
			// something actually ran.
			bool changed = false;
			int index = 0;

			// A missing setting means no step has run yet, so the loop starts at step 0. This
			// conversion sits outside the try block, so a non-numeric stored value throws to the
			// caller instead of being logged.
			string storedVersion = IDataManager.Current.GetSEMSetting("runOnceVersion");

			if (storedVersion != null)
				index = Convert.ToInt32(storedVersion);

			// Example: a stored "4" runs steps 4, 5 and 6, then index 7 hits the default case and
			// "7" is saved. A stored "7" hits the default case at once, changed stays false, and
			// nothing is written.
			do
			{
				try
				{
					// To add an upgrade, add the next case and method. Installs that already ran
					// everything will then run only the new step.
					switch (index)
					{
							// These private functions should perform specific change.
						case 0:
							RunOnce_0();
							break;
						case 1:
							RunOnce_1();
							break;
						case 2:
							RunOnce_2();
							break;
						case 3:
							RunOnce_3();
							break;
						case 4:
							RunOnce_4();
							break;
						case 5:
							RunOnce_5();
							break;
						case 6:
							RunOnce_6();
							break;
						// Any index beyond the last case, including a negative one, ends the loop
						// without running anything.
						default:
							continueLoop = false;
							break;
					}
				}
				catch (Exception e)
				{
					// Log exception
					PellaLor.Enterprise.Diagnostics.ExceptionManager.Publish(e, PellaLor.Enterprise.Diagnostics.EXCEPTION_LOG_LEVEL.MINIMAL);
					// Returns before the version is saved, so steps that finished earlier in this
					// call are run again next time. Each step therefore has to tolerate being
					// repeated.
					return;
				}

				// The index is only advanced after a step returns without throwing.
				if (continueLoop)
				{
					index++;
					changed = true;
				}
			}
			while (continueLoop);

			if (changed)
			{
				// Stores the first step number not yet run, not the last one completed.
				IDataManager.Current.SetSEMSetting("runOnceVersion", System.Convert.ToString(index));
			}
		}

		/// <summary>
		/// Migrates registry settings to the database
		/// Changes name of obsolete preferences
		/// </summary>
		private static void RunOnce_0()
		{
			// Each step writes a start and end activity entry. A missing end entry shows which
			// step threw.
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 0 Initialized");

			// Migrate settings
			Reg.RegistryKey settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Settings", false);

			// An absent registry key is skipped, so this copy does nothing on machines without it.
			// The same holds for every key block below.
			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					// Copies every value under its registry name, with no renaming, into the
					// settings path of user group -1.
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Settings", valueName, settingsKey.GetValue(valueName));
				}

				// Closing and nulling the key before reusing the variable releases each registry
				// handle before the next one is opened.
				settingsKey.Close();
				settingsKey = null;
			}

			// Migrate SF filter settings
			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}

			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{0E80578D-63BA-4308-964C-D19335BC25B6}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}

			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{7505D15D-07D7-4860-A95D-98E8E7BFA5AA}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{7505D15D-07D7-4860-A95D-98E8E7BFA5AA}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}

			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}

			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{C8D043F0-9B95-4556-9DFB-C7371EC947A4}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{C8D043F0-9B95-4556-9DFB-C7371EC947A4}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}

			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Modules\\SF\\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}");

			if (settingsKey != null)
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", valueName, settingsKey.GetValue(valueName));
				}

				settingsKey.Close();
				settingsKey = null;
			}


			// 
			// UPDATE STANDARD MODULES
			//
			settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\PellaLor\\Enterprise\\Modules\\E000835D-EEFB-41e2-AFEA-D77C7795C78D");

			// Only three value names are carried over from this key, and all others are ignored.
			// The match is case-insensitive through ToLower. The value is then read by its
			// lower-case name, which works because registry value names are not case-sensitive.
			if (settingsKey != null) 
			{
				foreach (string valueName in settingsKey.GetValueNames())
				{
					if (valueName.ToLower() == "toolbarimgurl")
					{
						IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Settings\Toolbar", "toolbarimgurl", settingsKey.GetValue("toolbarimgurl"));
					}
					else if (valueName.ToLower() == "toolbarmsg")
					{
						IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Settings\Toolbar", "toolbarmsg", settingsKey.GetValue("toolbarmsg"));
					}
					else if (valueName.ToLower() == "toolbarmsgurl")
					{
						IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Settings\Toolbar", "toolbarmsgurl", settingsKey.GetValue("toolbarmsgurl"));
					}
				}
				settingsKey.Close();
				settingsKey = null;
			}


			// 
			// UPDATE DATABASE VALUES
			//


			object value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", "Filter");

			if (value != null)
			{
				// The stored value is inverted onto a 0–100 scale. For example, a Filter of 60
				// becomes a FilterThreshold of 40. The old name is deleted only after the new one
				// has been set.
				int iVal = 100 - Convert.ToInt32(value);
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", "FilterThreshold", iVal);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", "Filter");
			}

			// Removed outright rather than renamed.
			IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "message");
			// Each rename below follows the same pattern: read the old name, write the value under
			// the new name, then delete the old one. A missing old value leaves both names
			// untouched.
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "enablestatus");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "filterEnableStatus", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "enablestatus");
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "encrypted");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "acceptEncrypted", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "encrypted");
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "corrupted");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "acceptCorrupted", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "corrupted");
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "cleantype");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "mailCleanType", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}", "cleantype");
			}

			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", "enablestatus");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", "filterEnableStatus", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", "enablestatus");
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{C8D043F0-9B95-4556-9DFB-C7371EC947A4}", "enablestatus");
			if (value != null)
			{
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{C8D043F0-9B95-4556-9DFB-C7371EC947A4}", "filterEnableStatus", value);
				IDataManager.Current.DeleteConfigurationValue(@"UserGroup\-1\Filters\{C8D043F0-9B95-4556-9DFB-C7371EC947A4}", "enablestatus");
			}

			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", "mailMaxSize");
			// Only an exact value of 100 is replaced. Any other size, or a missing one, is kept.
			if (value != null && Convert.ToInt32(value) == 100)
			{
				value = 250;
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{0E80578D-63BA-4308-964C-D19335BC25B6}", "mailMaxSize", value);
			}

			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GWLE");
			// List values stored as string arrays are flattened into one comma-separated string
			// under the same name. For example, {"a","b","c"} becomes "a,b,c", and an empty array
			// becomes "". Values that are not string arrays are left as they are. The same
			// conversion is repeated for GWLD, GBLE and GBLD.
			if (value != null && value is string[])
			{
				string[] strings = value as string[];
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0, s = strings.Length; i != s; i++)
				{
					if (i != 0)
					{
						sb.Append(',');
					}
					sb.Append(strings[i]);
				}
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GWLE", sb.ToString());
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GWLD");
			if (value != null && value is string[])
			{
				string[] strings = value as string[];
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0, s = strings.Length; i != s; i++)
				{
					if (i != 0)
					{
						sb.Append(',');
					}
					sb.Append(strings[i]);
				}
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GWLD", sb.ToString());
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GBLE");
			if (value != null && value is string[])
			{
				string[] strings = value as string[];
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0, s = strings.Length; i != s; i++)
				{
					if (i != 0)
					{
						sb.Append(',');
					}
					sb.Append(strings[i]);
				}
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GBLE", sb.ToString());
			}
			value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GBLD");
			if (value != null && value is string[])
			{
				string[] strings = value as string[];
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0, s = strings.Length; i != s; i++)
				{
					if (i != 0)
					{
						sb.Append(',');
					}
					sb.Append(strings[i]);
				}
				IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{6A87ADB0-C5AD-48CF-963D-C14F71732C5F}", "GBLD", sb.ToString());
			}

			// transport default domain from unencrypted text file to database settings
			string username;
			string password;
			string domain;

			// Of the three credentials, only the domain is used here.
			EngineBase.Current.Security.GetUserAccountCredentials(out username, out password, out domain);

			// A null or empty domain is not stored.
			if (domain != null && domain.Length > 0)
				IDataManager.Current.SetSEMSetting("DefaultDomain", domain);

			// Runs whether or not a domain was found. It comes after the credentials call, so that
			// call runs before the file is removed.
			FileUtilities.DeleteFile(System.IO.Path.Combine(Configuration.AssemblyPath, @"sem.dat"));

			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 0 Ended");
		}

		/// <summary>
		/// Logs only. It keeps its number in the sequence so that stored versions still advance
		/// past it.
		/// </summary>
		private static void RunOnce_1()
		{
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 1 Initialized");
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 1 Ended");
		}

		/// <summary>
		/// Logs only, like RunOnce_1.
		/// </summary>
		private static void RunOnce_2()
		{
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 2 Initialized");
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 2 Ended");
		}

		private static void RunOnce_3()
		{
			// Moves a threshold of exactly 40 to 50. A threshold of 40 is what RunOnce_0 produces
			// from an old Filter of 60. Other values, or a missing value, are unchanged.
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 3 Initialized");

			object value = IDataManager.Current.GetConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", "FilterThreshold");

			if (value != null)
			{
				int iVal = Convert.ToInt32(value);
				if (iVal == 40)
				{
					iVal = 50;
					IDataManager.Current.SetConfigurationValue(@"UserGroup\-1\Filters\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}", "FilterThreshold", iVal);
				}
			}
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 3 Ended");
		}

		private static void RunOnce_4()
		{
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 4 Initialized");
			// Generate Toolbar accounts for registered users
			int accountID = License.Current.CreateToolbarAccountID(Configuration.Identity, Configuration.MachineKey, ToolbarTypeEnum.PellalorToolbar);

			// Only a positive identifier is saved. Otherwise nothing is stored, yet the step still
			// counts as done and will not be retried.
			if (accountID > 0)
			{
				IDataManager.Current.SetToolbarUserCredentials(Configuration.Identity, ToolbarTypeEnum.PellalorToolbar, accountID);
			}

			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 4 Ended");
		}

		private static void RunOnce_5()
		{
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 5 Initialized");
			// Removes the whole filter key, including the values RunOnce_0 renamed under it.
			IDataManager.Current.DeleteConfigurationKey(@"UserGroup\-1\Filters\{E4D06AB7-0A7E-444d-A29F-021B3CC74C2F}");
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 5 Ended");
		}

		private static void RunOnce_6()
		{
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 6 Initialized");
			// When AntivirusCore reports the legacy antivirus flag, AVTP is set to "2" and the
			// registry is not consulted.
			if( PellaLor.Enterprise.Core.AntivirusCore.HasLegacyVIRUSfighter )
			{
				IDataManager.Current.SetSEMSetting("AVTP", "2");
			}
			else
			{
				// Opened read-only, and only used to test whether an AVTP value exists there.
				Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\PellaLor\\Enterprise\\Settings", false);
				if( settingsKey != null ) 
				{
					if( settingsKey.GetValue("AVTP") != null ) 
					{
						// A registry AVTP value of any content is recorded as "1".
						IDataManager.Current.SetSEMSetting("AVTP", "1");
					}
					
					settingsKey.Close();
					settingsKey = null;
				}

				// Any existing AVTP setting, including one just written above or one already
				// stored before this step, becomes "1". Only when no setting exists at all is it
				// set to "0".
				if( IDataManager.Current.GetSEMSetting("AVTP") != null ) 
				{
					IDataManager.Current.SetSEMSetting("AVTP", "1");
				}
				else 
				{
					IDataManager.Current.SetSEMSetting("AVTP", "0");
				}
			}
			
			PellaLor.Enterprise.Diagnostics.ActivityLog.LogActivityEvent(PellaLor.Enterprise.Diagnostics.ACTIVITY_TYPE.MAINTENANCE, PellaLor.Enterprise.Diagnostics.STATUS_TYPE.SUCCESS, "RunOnce 6 Ended");
		}
	}
}
