using System;
using ADODB;

namespace PellaLor.Tests
{
	/// <summary>
	/// Reads the Exchange store stand-in of the running service (EXCHANGE_STORE) through ADODB,
	/// as the mail server module does.
	/// </summary>
	internal static class Store
	{
		internal static string Mailbox(string alias)
		{
			return "file://./backofficestorage/corp.example/MBX/" + alias;
		}

		internal static Record Open(Connection con, string url, bool write)
		{
			Record record = new Record();
			record.Open(url, con, write ? ConnectModeEnum.adModeReadWrite : ConnectModeEnum.adModeRead, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			return record;
		}

		internal static Connection Connect(string url)
		{
			Connection con = new Connection();
			con.Provider = "ExOLEDB.DataSource";
			con.Open(url, "", "", -1);
			return con;
		}

		/// <summary>
		/// A field of the mailbox's configuration message (SFCfg.EML in the Inbox).
		/// </summary>
		internal static object ConfigurationField(string alias, string field)
		{
			Connection con = Connect(Mailbox(alias));
			Record record = Open(con, Mailbox(alias) + "/Inbox/SFCfg.EML", false);
			object value = record.Fields[field].Value;
			record.Close();
			con.Close();
			return value;
		}
	}
}
