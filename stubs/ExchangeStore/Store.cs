// Stands in for the Exchange store (ExOLEDB): keeps mailboxes, folders, items and their fields
// in a folder on disk, named by the environment variable EXCHANGE_STORE.
//
//   file://./backofficestorage/<domain>/MBX/<alias>/<path>        (and the ADMIN form,
//   file://./backofficestorage/ADMIN/<domain>/MBX/<alias>/<path>)  map both to
//   $EXCHANGE_STORE/<domain>/MBX/<alias>/<path>
//
// A folder is a directory; an item is a file holding its MIME text. The fields of either are
// kept beside it in "<name>.fields", one a line: name, type and value separated by tabs.
// A record created where its folder is missing gets the folders made (Exchange has a system
// mailbox's StoreEvents/GlobalEvents already); a move into a missing folder fails.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

[assembly: InternalsVisibleTo("ExchangeDriver")]

namespace ADODB
{
	internal static class Store
	{
		internal const string Prefix = "file://./backofficestorage/";
		internal static readonly Encoding Utf8 = new UTF8Encoding(false);
		internal const int adErrProviderNotFound = unchecked((int)0x800A0E7A);
		internal const int adErrIllegalOperation = unchecked((int)0x800A0C93);
		internal const int adErrURLDoesNotExist = unchecked((int)0x800A0E8F);
		internal const int adErrInvalidURL = unchecked((int)0x800A0E91);
		internal const int adErrResourceExists = unchecked((int)0x800A0E93);
		internal const int adErrNotSupported = unchecked((int)0x800A0CB3);
		internal const int adErrInTransaction = unchecked((int)0x800A0CAE);

		internal static string Root
		{
			get
			{
				string root = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
				if (string.IsNullOrEmpty(root))
					throw new InvalidOperationException("EXCHANGE_STORE names no folder for the Exchange store stand-in");
				return Path.GetFullPath(root);
			}
		}

		internal static COMException Error(int code, string what)
		{
			return new COMException(what, code);
		}

		/// <summary>The file or directory a store URL names.</summary>
		internal static string PathOf(string url)
		{
			if (url == null || !url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
				throw Error(adErrInvalidURL, "Not a mailbox URL: " + url);
			string rel = url.Substring(Prefix.Length).TrimEnd('/');
			if (rel.StartsWith("ADMIN/", StringComparison.OrdinalIgnoreCase))
				rel = rel.Substring(6);
			string[] parts = rel.Split('/');
			if (parts.Length < 3 || !parts[1].Equals("MBX", StringComparison.OrdinalIgnoreCase)
				|| Array.IndexOf(parts, "") > -1 || Array.IndexOf(parts, ".") > -1 || Array.IndexOf(parts, "..") > -1)
				throw Error(adErrInvalidURL, "Not a mailbox URL: " + url);
			parts[0] = parts[0].ToLowerInvariant();
			parts[1] = "MBX";
			return Path.Combine(Root, string.Join("/", parts));
		}

		internal static string UrlOf(string path)
		{
			return Prefix + path.Substring(Root.Length + 1).Replace('\\', '/');
		}

		internal static bool Exists(string path)
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		/// <summary>Makes an item or a folder, and the folders above it that are missing.</summary>
		internal static void Create(string path, bool folder)
		{
			string parent = Path.GetDirectoryName(path);
			if (!Directory.Exists(parent) && parent.Substring(Root.Length).Split('/', '\\').Length > 3)
				Create(parent, true);
			Directory.CreateDirectory(parent);
			if (!folder)
			{
				File.WriteAllText(path, "");
				return;
			}
			Directory.CreateDirectory(path);
			List<Field> fields = new List<Field>();
			byte[] entryId = new byte[20];
			Guid.NewGuid().ToByteArray().CopyTo(entryId, 4);
			fields.Add(new Field(null, "http://schemas.microsoft.com/mapi/proptag/0x0FFF0102", entryId));
			SaveFields(path, fields);
		}

		internal static void Delete(string path)
		{
			if (Directory.Exists(path))
				Directory.Delete(path, true);
			else if (File.Exists(path))
				File.Delete(path);
			else
				throw Error(adErrURLDoesNotExist, "No such item: " + UrlOf(path));
			File.Delete(path + ".fields");
		}

		internal static void Move(string from, string to)
		{
			if (!Exists(from))
				throw Error(adErrURLDoesNotExist, "No such item: " + UrlOf(from));
			if (Exists(to))
				throw Error(adErrResourceExists, "The target exists: " + UrlOf(to));
			if (!Directory.Exists(Path.GetDirectoryName(to)))
				throw Error(adErrURLDoesNotExist, "No such folder: " + UrlOf(Path.GetDirectoryName(to)));
			if (Directory.Exists(from))
				Directory.Move(from, to);
			else
				File.Move(from, to);
			if (File.Exists(from + ".fields"))
				File.Move(from + ".fields", to + ".fields");
		}

		/// <summary>The entries of a folder, its fields files left out.</summary>
		internal static string[] List(string folder)
		{
			if (!Directory.Exists(folder))
				throw Error(adErrURLDoesNotExist, "No such folder: " + UrlOf(folder));
			List<string> entries = new List<string>();
			foreach (string entry in Directory.GetFileSystemEntries(folder))
				if (!entry.EndsWith(".fields"))
					entries.Add(entry);
			entries.Sort(StringComparer.Ordinal);
			return entries.ToArray();
		}

		/// <summary>
		/// The stored fields, then those the store keeps itself: the URL, the name, whether a folder.
		/// </summary>
		internal static List<Field> LoadFields(string path, Fields owner)
		{
			List<Field> fields = new List<Field>();
			if (File.Exists(path + ".fields"))
			{
				foreach (string line in File.ReadAllLines(path + ".fields", Store.Utf8))
				{
					string[] cols = line.Split(new char[] { '\t' }, 3);
					fields.Add(new Field(owner, Unescape(cols[0]), Decode(cols[1], cols[2])));
				}
			}
			Set(fields, owner, "http://schemas.microsoft.com/exchange/permanenturl", UrlOf(path));
			Set(fields, owner, "DAV:displayname", Path.GetFileName(path));
			Set(fields, owner, "DAV:isfolder", Directory.Exists(path));
			return fields;
		}

		static void Set(List<Field> fields, Fields owner, string name, object value)
		{
			Field field = fields.Find(delegate(Field f) { return f.Name == name; });
			if (field == null)
				fields.Add(new Field(owner, name, value));
			else
				field.value = value;
		}

		internal static void SaveFields(string path, List<Field> fields)
		{
			StringBuilder text = new StringBuilder();
			foreach (Field f in fields)
				text.Append(Escape(f.Name)).Append('\t').Append(Encode(f.Value)).Append('\n');
			File.WriteAllText(path + ".fields", text.ToString(), Store.Utf8);
		}

		static string Encode(object v)
		{
			if (v == null || v is DBNull)
				return "Empty\t";
			if (v is byte[])
				return "Bytes\t" + Convert.ToBase64String((byte[])v);
			if (v is DateTime)
				return "DateTime\t" + ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
			return Type.GetTypeCode(v.GetType()) + "\t" + Escape(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		static object Decode(string type, string text)
		{
			switch (type)
			{
				case "Empty": return null;
				case "Bytes": return Convert.FromBase64String(text);
				case "DateTime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
			return Convert.ChangeType(Unescape(text), (TypeCode)Enum.Parse(typeof(TypeCode), type), CultureInfo.InvariantCulture);
		}

		static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		static string Unescape(string s)
		{
			StringBuilder b = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length)
				{
					b.Append(s[i]);
					continue;
				}
				char c = s[++i];
				b.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
			}
			return b.ToString();
		}

		/// <summary>The header lines of MIME text (up to the first empty line), folded lines joined.</summary>
		internal static List<string> Headers(string text, out string body)
		{
			text = text.Replace("\r\n", "\n");
			int end = text.StartsWith("\n") ? 0 : text.IndexOf("\n\n");
			body = end < 0 ? "" : text.Substring(end + (end == 0 ? 1 : 2));
			List<string> headers = new List<string>();
			foreach (string line in (end < 0 ? text : text.Substring(0, end)).Split('\n'))
			{
				if (line.Length == 0)
					continue;
				if ((line[0] == ' ' || line[0] == '\t') && headers.Count > 0)
					headers[headers.Count - 1] += "\n" + line;
				else
					headers.Add(line);
			}
			return headers;
		}
	}
}
