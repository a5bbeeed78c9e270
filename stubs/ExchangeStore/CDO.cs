// Stands in for Exchange's CDO (CDOEx) and the ExOLEDB store event interfaces: a Message bound to
// a store record (its attachments dropped or added, then saved back as MIME text), the
// interfaces a store event sink implements and the event flags it tests.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ADODB;

namespace CDO
{
	[Flags]
	public enum EVT_SINK_FLAGS
	{
		EVT_NEW_ITEM = 0x1,
		EVT_IS_DELIVERED = 0x8,
		EVT_SYNC_COMMITTED = 0x2000000
	}

	public interface IExStoreEventInfo
	{
	}

	public interface IExStoreSyncEvents
	{
		void OnSyncSave(IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags);
	}

	public interface IExStoreSystemEvents
	{
		void OnTimer(string bstrURLItem, int lFlags);
	}

	/// <summary>
	/// A message held as its top header lines, the body parts and the attachment parts (each a
	/// MIME entity: its header lines, an empty line, its body).
	/// </summary>
	public class Message
	{
		internal Record _record = null;
		internal List<string> _head = new List<string>();
		internal List<string> _parts = new List<string>();
		internal List<string> _attachments = new List<string>();

		public Message()
		{
			DataSource = new DataSource(this);
			Attachments = new BodyParts(this);
		}

		public DataSource DataSource { get; private set; }

		public BodyParts Attachments { get; private set; }

		/// <summary>Adds the file or web resource at URL as an attachment.</summary>
		public void AddAttachment(string URL, string UserName, string Password)
		{
			byte[] data;
			using (System.Net.WebClient client = new System.Net.WebClient())
				data = client.DownloadData(URL);
			string name = URL.Substring(URL.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
			_attachments.Add("Content-Type: application/octet-stream; name=\"" + name + "\"\nContent-Transfer-Encoding: base64\nContent-Disposition: attachment; filename=\"" + name + "\"\n\n"
				+ Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n");
		}

		internal void Load(Record record)
		{
			_record = record;
			_head.Clear();
			_parts.Clear();
			_attachments.Clear();
			string body;
			List<string> content = new List<string>();
			foreach (string h in Store.Headers(record.Text, out body))
				(Regex.IsMatch(h, "^(Content-|MIME-Version:)", RegexOptions.IgnoreCase) ? content : _head).Add(h);
			Match boundary = Regex.Match(string.Join("\n", content), "multipart/mixed;[\\s\\S]*?boundary=\"?([^\";\\s]+)", RegexOptions.IgnoreCase);
			if (!boundary.Success)
			{
				_parts.Add(string.Join("", content.ConvertAll(delegate(string h) { return h + "\n"; }).ToArray()) + "\n" + body);
				return;
			}
			string[] chunks = ("\n" + body).Split(new string[] { "\n--" + boundary.Groups[1].Value }, StringSplitOptions.None);
			for (int i = 1; i < chunks.Length && !chunks[i].StartsWith("--"); i++)
			{
				string part = chunks[i].Substring(chunks[i].IndexOf('\n') + 1);
				(Regex.IsMatch(part.Split(new string[] { "\n\n" }, 2, StringSplitOptions.None)[0], "^Content-Disposition:\\s*attachment", RegexOptions.IgnoreCase | RegexOptions.Multiline) ? _attachments : _parts).Add(part);
			}
		}

		internal void Save()
		{
			StringBuilder text = new StringBuilder();
			foreach (string h in _head)
				text.Append(h).Append('\n');
			if (_attachments.Count == 0 && _parts.Count == 1)
				text.Append(_parts[0]);
			else
			{
				string boundary = "----=_NextPart_" + Guid.NewGuid().ToString("N");
				text.Append("MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"" + boundary + "\"\n\n");
				foreach (string part in _parts)
					text.Append("--" + boundary + "\n" + part + "\n");
				foreach (string part in _attachments)
					text.Append("--" + boundary + "\n" + part + "\n");
				text.Append("--" + boundary + "--\n");
			}
			_record.Text = text.ToString().Replace("\n", "\r\n");
			_record.Fields["urn:schemas:httpmail:hasattachment"].Value = _attachments.Count > 0;
			_record.Commit();
		}
	}

	public class MessageClass : Message
	{
	}

	public class DataSource
	{
		Message _message;

		internal DataSource(Message message)
		{
			_message = message;
		}

		/// <summary>Binds the message to an open store record ("_Record").</summary>
		public void OpenObject(object Source, string InterfaceName)
		{
			Record record = Source as Record;
			if (InterfaceName != "_Record" || record == null || record.State != ObjectStateEnum.adStateOpen)
				throw new ArgumentException("Only an open ADODB record (\"_Record\") can be bound");
			_message.Load(record);
		}

		/// <summary>Writes the message back to its record (at CommitTrans inside a transaction).</summary>
		public void Save()
		{
			_message.Save();
		}
	}

	public class BodyParts
	{
		Message _message;

		internal BodyParts(Message message)
		{
			_message = message;
		}

		public void DeleteAll()
		{
			_message._attachments.Clear();
		}
	}
}
