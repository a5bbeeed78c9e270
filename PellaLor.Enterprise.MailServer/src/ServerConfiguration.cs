using System;
using System.Collections.Specialized;
using Microsoft.Win32;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// What the module knows of the Exchange server it runs on.
	/// </summary>
	internal class ServerConfiguration
	{
		/// <summary>
		/// The Exchange version the store URLs are written for: 60 (Exchange 2000) or 65 (Exchange
		/// 2003, the ADMIN form), as Exchange's setup writes it; 65 when it is not written.
		/// </summary>
		internal static int Version
		{
			get
			{
				RegistryKey setupKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Exchange\Setup");
				if (setupKey == null)
					return 65;
				int version = Convert.ToInt32(setupKey.GetValue("Services Version", 65));
				setupKey.Close();
				return version;
			}
		}

		/// <summary>
		/// This machine's name, as the directory names the mailbox servers.
		/// </summary>
		internal static string MachineName
		{
			get
			{
				return Environment.MachineName;
			}
		}

		/// <summary>
		/// A fresh collection for each report, so callers can add their own entries.
		/// </summary>
		internal static NameValueCollection ExceptionDetails
		{
			get
			{
				NameValueCollection details = new NameValueCollection();
				details.Add("MachineName", MachineName);
				details.Add("ExchangeVersion", Version.ToString());
				return details;
			}
		}
	}
}
