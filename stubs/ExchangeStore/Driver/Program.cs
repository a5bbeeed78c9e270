// Stands in for Exchange's own part: delivers mail into the folder store (EXCHANGE_STORE) and
// calls the store event sinks registered there, as the Exchange store does.
//
//   ExchangeDriver deliver <domain> <alias> <file.eml>
//       puts the message in the user's Inbox (making the mailbox when missing) and calls
//       OnSyncSave with EVT_SYNC_COMMITTED | EVT_IS_DELIVERED on every OnSyncSave sink.
//   ExchangeDriver put <domain> <alias> <file.eml> [<field>=<value> ...]
//       puts a client message with the given fields in the Inbox and calls OnSyncSave with
//       EVT_SYNC_COMMITTED | EVT_NEW_ITEM.
//   ExchangeDriver timer
//       calls OnTimer on every OnTimer sink.
//   ExchangeDriver mailbox <domain> <alias> [<folder> ...]
//       makes the mailbox with its Inbox and the given folders where missing, as Exchange has
//       them for the users homed on it.
//
// Sinks are the registration items under StoreEvents/GlobalEvents of every mailbox; the class
// named by a registration's SinkClass ProgId is looked up in the assemblies beside the driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ADODB;
using CDO;

namespace ExchangeStore
{
	public static class Driver
	{
		const string EVENTS = "http://schemas.microsoft.com/exchange/events/";

		public static int Main(string[] args)
		{
			try
			{
				if (args.Length >= 4 && (args[0] == "deliver" || args[0] == "put"))
				{
					bool delivered = args[0] == "deliver";
					Dictionary<string, object> fields = new Dictionary<string, object>();
					for (int i = 4; i < args.Length; i++)
						fields[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
					string url = Put(args[1], args[2], File.ReadAllText(args[3]), fields);
					Console.WriteLine((delivered ? "delivered " : "put ") + url);
					Fire("OnSyncSave", url, (int)(EVT_SINK_FLAGS.EVT_SYNC_COMMITTED | (delivered ? EVT_SINK_FLAGS.EVT_IS_DELIVERED : EVT_SINK_FLAGS.EVT_NEW_ITEM)));
				}
				else if (args.Length == 1 && args[0] == "timer")
					Fire("OnTimer", null, 0);
				else if (args.Length >= 3 && args[0] == "mailbox")
				{
					string[] folders = new string[args.Length - 3];
					Array.Copy(args, 3, folders, 0, folders.Length);
					Console.WriteLine("mailbox " + Mailbox(args[1], args[2], folders));
				}
				else
				{
					Console.Error.WriteLine("usage: ExchangeDriver deliver <domain> <alias> <file.eml>\n       ExchangeDriver put <domain> <alias> <file.eml> [<field>=<value> ...]\n       ExchangeDriver timer\n       ExchangeDriver mailbox <domain> <alias> [<folder> ...]");
					return 2;
				}
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				return 1;
			}
		}

		static Connection Open(string url)
		{
			Connection con = new Connection();
			con.Provider = "ExOLEDB.DataSource";
			con.Open(url, "", "", -1);
			return con;
		}

		/// <summary>
		/// Makes the mailbox domain/alias with its Inbox, and the folders named, where missing.
		/// Returns the Inbox's URL.
		/// </summary>
		public static string Mailbox(string domain, string alias, params string[] folders)
		{
			string mailbox = Store.Prefix + domain.ToLowerInvariant() + "/MBX/" + alias;
			Connection con = Open(mailbox);
			Record record = new Record();
			if (!Store.Exists(Store.PathOf(mailbox)))
			{
				record.Open(mailbox, con, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateCollection, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				record.Fields["urn:schemas:httpmail:inbox"].Value = mailbox + "/Inbox";
				record.Fields.Update();
				record.Close();
			}
			record.Open(mailbox, con, ConnectModeEnum.adModeRead, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			string inbox = record.Fields["urn:schemas:httpmail:inbox"].Value.ToString();
			record.Close();
			if (!Store.Exists(Store.PathOf(inbox)))
			{
				record.Open(inbox, con, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateCollection, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				record.Fields["DAV:contentclass"].Value = "urn:content-classes:mailfolder";
				record.Fields.Update();
				record.Close();
			}
			foreach (string folder in folders)
				if (!Store.Exists(Store.PathOf(mailbox + "/" + folder)))
				{
					record.Open(mailbox + "/" + folder, con, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateCollection, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
					record.Close();
				}
			con.Close();
			return inbox;
		}

		/// <summary>
		/// Stores MIME text in the Inbox of domain/alias, named by its subject, with the fields
		/// Exchange takes from its headers and the extra fields; makes the mailbox when missing.
		/// Returns the item's URL.
		/// </summary>
		public static string Put(string domain, string alias, string mime, IDictionary<string, object> extra)
		{
			string inbox = Mailbox(domain, alias);
			Connection con = Open(inbox);
			Record record = new Record();

			string body;
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string h in Store.Headers(mime, out body))
				if (h.IndexOf(':') > 0 && !headers.ContainsKey(h.Substring(0, h.IndexOf(':')).Trim()))
					headers[h.Substring(0, h.IndexOf(':')).Trim()] = h.Substring(h.IndexOf(':') + 1).Replace("\n", "").Trim();

			string subject = headers.ContainsKey("Subject") ? Regex.Replace(headers["Subject"], "[/\\\\:*?\"<>|\\x00-\\x1f]", "_") : "";
			string name = subject == "" ? "No Subject" : subject;
			string url = inbox + "/" + name + ".EML";
			for (int n = 2; Store.Exists(Store.PathOf(url)); n++)
				url = inbox + "/" + name + "-" + n + ".EML";

			record.Open(url, con, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateNonCollection, RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			record.Text = mime;
			record.Fields["DAV:contentclass"].Value = "urn:content-classes:message";
			record.Fields["DAV:ishidden"].Value = false;
			record.Fields["urn:schemas:httpmail:read"].Value = false;
			foreach (KeyValuePair<string, string> h in headers)
				record.Fields["urn:schemas:mailheader:" + h.Key.ToLowerInvariant()].Value = h.Value;
			string[,] httpmail = { { "subject", "Subject" }, { "sender", "Sender" }, { "sender", "From" }, { "to", "To" }, { "cc", "Cc" }, { "bcc", "Bcc" }, { "reply-to", "Reply-To" } };
			for (int i = 0; i < httpmail.GetLength(0); i++)
				if (headers.ContainsKey(httpmail[i, 1]) && record.Fields["urn:schemas:httpmail:" + httpmail[i, 0]].Value == null)
					record.Fields["urn:schemas:httpmail:" + httpmail[i, 0]].Value = headers[httpmail[i, 1]];
			// Exchange gives the subject and the recipient lists as empty text when a message has none.
			foreach (string f in new string[] { "subject", "to", "cc", "bcc" })
				if (record.Fields["urn:schemas:httpmail:" + f].Value == null)
					record.Fields["urn:schemas:httpmail:" + f].Value = "";
			if (headers.ContainsKey("From"))
				record.Fields["urn:schemas:httpmail:fromemail"].Value = Regex.Match(headers["From"], "<([^>]*)>").Success ? Regex.Match(headers["From"], "<([^>]*)>").Groups[1].Value : headers["From"];
			record.Fields["urn:schemas:httpmail:hasattachment"].Value = Regex.IsMatch(mime, "^Content-Disposition:\\s*attachment", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			foreach (KeyValuePair<string, object> f in extra)
				record.Fields[f.Key].Value = f.Value;
			record.Fields.Update();
			record.Close();
			con.Close();
			return url;
		}

		/// <summary>
		/// Calls method on the sink of each enabled registration for it: OnSyncSave with the item's
		/// URL and flags, OnTimer with the registration's URL.
		/// </summary>
		public static void Fire(string method, string url, int flags)
		{
			string root = Store.Root;
			if (!Directory.Exists(root))
				return;
			foreach (string domain in Directory.GetDirectories(root))
			{
				if (!Directory.Exists(Path.Combine(domain, "MBX")))
					continue;
				foreach (string mailbox in Directory.GetDirectories(Path.Combine(domain, "MBX")))
				{
					string events = Path.Combine(mailbox, "StoreEvents/GlobalEvents");
					if (!Directory.Exists(events))
						continue;
					foreach (string entry in Store.List(events))
					{
						List<Field> fields = Store.LoadFields(entry, null);
						if (!method.Equals(Value(fields, EVENTS + "EventMethod")) || !true.Equals(Value(fields, EVENTS + "Enabled")))
							continue;
						string progId = Convert.ToString(Value(fields, EVENTS + "SinkClass"));
						string registration = Store.UrlOf(entry);
						Type sinkType = FindClass(progId);
						if (sinkType == null)
						{
							Console.Error.WriteLine("no class with ProgId " + progId + " beside the driver (" + registration + ")");
							continue;
						}
						object sink = Activator.CreateInstance(sinkType);
						Console.WriteLine(method + " " + progId + " " + (url ?? registration));
						if (method == "OnTimer")
							((IExStoreSystemEvents)sink).OnTimer(registration, flags);
						else
							((IExStoreSyncEvents)sink).OnSyncSave(null, url, flags);
					}
				}
			}
		}

		static object Value(List<Field> fields, string name)
		{
			Field field = fields.Find(delegate(Field f) { return f.Name == name; });
			return field == null ? null : field.Value;
		}

		static Type FindClass(string progId)
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			List<string> files = new List<string>(Directory.GetFiles(here, "*.dll"));
			files.AddRange(Directory.GetFiles(here, "*.exe"));
			foreach (string file in files)
			{
				Type[] types;
				try
				{
					types = Assembly.LoadFrom(file).GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					types = ex.Types;
				}
				catch (BadImageFormatException)
				{
					continue;
				}
				foreach (Type t in types)
				{
					if (t == null)
						continue;
					object[] ids = t.GetCustomAttributes(typeof(ProgIdAttribute), false);
					if (ids.Length > 0 && ((ProgIdAttribute)ids[0]).Value == progId)
						return t;
				}
			}
			return null;
		}
	}
}
