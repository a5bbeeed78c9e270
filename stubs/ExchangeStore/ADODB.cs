// Stands in for Exchange's ADODB access to the store (ADO with the ExOLEDB provider): the
// Connection, Record, Fields, Recordset and Stream members that the mail-server module calls,
// working on the folder store of Store.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ADODB
{
	public enum ConnectModeEnum { adModeRead = 1, adModeReadWrite = 3 }
	public enum ConnectOptionEnum { adConnectUnspecified = -1, adOptionUnspecified = -1 }
	public enum RecordCreateOptionsEnum { adFailIfNotExists = -1, adCreateNonCollection = 0, adCreateCollection = 0x2000, adOpenIfExists = 0x2000000, adCreateOverwrite = 0x4000000 }
	public enum RecordOpenOptionsEnum { adOpenRecordUnspecified = -1 }
	public enum MoveRecordOptionsEnum { adMoveUnspecified = -1 }
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
	public enum StreamOpenOptionsEnum { adOpenStreamFromRecord = 4 }

	/// <summary>
	/// A connection to the store. Saves made between BeginTrans and CommitTrans are written at
	/// CommitTrans; RollbackTrans drops them. As in ADO, closing with a transaction pending is an
	/// error.
	/// </summary>
	public class Connection
	{
		internal List<Action> _pending = null;

		public string Provider { get; set; }

		public int State { get; private set; }

		public void Open(string ConnectionString, string UserID, string Password, int Options)
		{
			if (Provider != "ExOLEDB.DataSource")
				throw Store.Error(Store.adErrProviderNotFound, "Provider cannot be found: " + Provider);
			Store.PathOf(ConnectionString);
			State = 1;
		}

		public void Close()
		{
			if (_pending != null)
				throw Store.Error(Store.adErrInTransaction, "Connection object cannot be explicitly closed while in a transaction");
			State = 0;
		}

		public int BeginTrans()
		{
			_pending = new List<Action>();
			return 1;
		}

		public void CommitTrans()
		{
			List<Action> pending = _pending;
			_pending = null;
			foreach (Action save in pending)
				save();
		}

		public void RollbackTrans()
		{
			_pending = null;
		}

		/// <summary>
		/// Runs SELECT ... FROM SCOPE('SHALLOW TRAVERSAL OF "folder url"') WHERE with comparisons
		/// ("property" = or != True, False or 'text') joined by AND. Each row holds all fields.
		/// </summary>
		public Recordset Execute(string CommandText, out object RecordsAffected, int Options)
		{
			if (State != 1)
				throw Store.Error(Store.adErrIllegalOperation, "The connection is closed");
			Match scope = Regex.Match(CommandText, "SCOPE\\s*\\(\\s*'SHALLOW TRAVERSAL OF \"((?:[^']|'')*)\"'\\s*\\)", RegexOptions.IgnoreCase);
			string where = scope.Success ? CommandText.Substring(scope.Index + scope.Length).Trim() : "";
			if (!scope.Success || (where != "" && !where.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase))
				|| Regex.IsMatch(Regex.Replace(where, "'(?:[^']|'')*'|\"[^\"]*\"", ""), "\\bOR\\b|\\bNOT\\b", RegexOptions.IgnoreCase))
				throw Store.Error(Store.adErrNotSupported, "Query not supported by the store stand-in: " + CommandText);
			MatchCollection tests = Regex.Matches(where, "\"([^\"]+)\"\\s*(!=|<>|=)\\s*('(?:[^']|'')*'|\\w+)");

			Recordset rs = new Recordset();
			foreach (string entry in Store.List(Store.PathOf(scope.Groups[1].Value.Replace("''", "'"))))
			{
				Fields row = new Fields(null);
				row._list = Store.LoadFields(entry, row);
				bool match = true;
				foreach (Match t in tests)
					match &= Compare(row[t.Groups[1].Value].Value, t.Groups[2].Value, t.Groups[3].Value);
				if (match)
					rs._rows.Add(row);
			}
			RecordsAffected = rs._rows.Count;
			return rs;
		}

		static bool Compare(object value, string op, string literal)
		{
			if (value == null)
				return false;
			bool equal;
			bool flag;
			if (literal.StartsWith("'"))
				equal = string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Substring(1, literal.Length - 2).Replace("''", "'"), StringComparison.OrdinalIgnoreCase);
			else if (bool.TryParse(literal, out flag))
				equal = Convert.ToBoolean(value) == flag;
			else
				equal = string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
			return op == "=" ? equal : !equal;
		}
	}

	public class ConnectionClass : Connection
	{
	}

	/// <summary>An item or folder of the store.</summary>
	public class Record
	{
		internal string _path = null;
		internal Connection _connection;
		internal bool _readOnly;
		internal string _text = null;
		Fields _fields;

		public ObjectStateEnum State
		{
			get { return _path == null ? ObjectStateEnum.adStateClosed : ObjectStateEnum.adStateOpen; }
		}

		public Fields Fields
		{
			get { return _fields; }
		}

		/// <summary>
		/// adFailIfNotExists opens what exists; adOpenIfExists opens it or makes it;
		/// adCreateOverwrite makes it anew; other create options fail when it exists.
		/// adCreateCollection makes a folder.
		/// </summary>
		public void Open(object Source, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Connection con = ActiveConnection as Connection;
			if (con == null || con.State != 1)
				throw Store.Error(Store.adErrIllegalOperation, "The connection is not open");
			string path = Store.PathOf(Convert.ToString(Source));
			bool exists = Store.Exists(path);
			if (CreateOptions == RecordCreateOptionsEnum.adFailIfNotExists)
			{
				if (!exists)
					throw Store.Error(Store.adErrURLDoesNotExist, "No such item: " + Source);
			}
			else
			{
				if (exists && (CreateOptions & RecordCreateOptionsEnum.adCreateOverwrite) != 0)
				{
					Store.Delete(path);
					exists = false;
				}
				else if (exists && (CreateOptions & RecordCreateOptionsEnum.adOpenIfExists) == 0)
					throw Store.Error(Store.adErrResourceExists, "The item exists: " + Source);
				if (!exists)
					Store.Create(path, (CreateOptions & RecordCreateOptionsEnum.adCreateCollection) != 0);
			}
			_connection = con;
			_readOnly = Mode == ConnectModeEnum.adModeRead;
			_text = null;
			_fields = new Fields(this);
			_fields._list = Store.LoadFields(path, _fields);
			_path = path;
		}

		public void Close()
		{
			_path = null;
		}

		public void DeleteRecord(string Source, bool Async)
		{
			Store.Delete(Source == "" ? _path : Store.PathOf(Source));
		}

		/// <summary>Moves the item; a target that exists gives adErrResourceExists.</summary>
		public string MoveRecord(string Source, string Destination, string UserName, string Password, MoveRecordOptionsEnum Options, bool Async)
		{
			string from = Source == "" ? _path : Store.PathOf(Source);
			string to = Store.PathOf(Destination);
			Store.Move(from, to);
			if (from == _path)
				_path = to;
			return Destination;
		}

		/// <summary>
		/// Saves the fields and text as they are now, at once or at CommitTrans when the
		/// connection is in a transaction.
		/// </summary>
		internal void Commit()
		{
			if (_path == null || _readOnly)
				throw Store.Error(Store.adErrIllegalOperation, "The record is closed or opened for reading");
			string path = _path;
			string text = _text;
			List<Field> fields = _fields._list.ConvertAll(delegate(Field f) { return new Field(null, f.Name, f.Value); });
			Action save = delegate
			{
				Store.SaveFields(path, fields);
				if (text != null)
					File.WriteAllText(path, text, Store.Utf8);
			};
			if (_connection._pending == null)
				save();
			else
				_connection._pending.Add(save);
		}

		internal string Text
		{
			get { return _text ?? (Directory.Exists(_path) ? "" : File.ReadAllText(_path, Store.Utf8)); }
			set { _text = value; }
		}
	}

	public class RecordClass : Record
	{
	}

	/// <summary>
	/// The fields of a record or row. A name not held gives a field whose Value is null; setting
	/// its Value adds it.
	/// </summary>
	public class Fields
	{
		internal List<Field> _list = new List<Field>();
		internal Record _record;

		internal Fields(Record record)
		{
			_record = record;
		}

		public int Count
		{
			get { return _list.Count; }
		}

		public Field this[object Index]
		{
			get
			{
				if (Index is int)
					return _list[(int)Index];
				string name = Convert.ToString(Index);
				return _list.Find(delegate(Field f) { return f.Name == name; }) ?? new Field(this, name, null);
			}
		}

		public void Update()
		{
			if (_record == null)
				throw Store.Error(Store.adErrIllegalOperation, "A query row cannot be updated");
			_record.Commit();
		}

		public void Delete(object Index)
		{
			_list.Remove(this[Index]);
		}
	}

	public class Field
	{
		Fields _owner;
		internal object value;

		internal Field(Fields owner, string name, object value)
		{
			_owner = owner;
			Name = name;
			this.value = value;
		}

		public string Name { get; private set; }

		public object Value
		{
			get { return value; }
			set
			{
				this.value = value;
				if (!_owner._list.Contains(this))
					_owner._list.Add(this);
			}
		}
	}

	public class Recordset
	{
		internal List<Fields> _rows = new List<Fields>();
		int _position = 0;

		public bool EOF
		{
			get { return _position >= _rows.Count; }
		}

		public Fields Fields
		{
			get { return _rows[_position]; }
		}

		public void MoveNext()
		{
			_position++;
		}

		public void Close()
		{
			_rows.Clear();
		}
	}

	/// <summary>The MIME text of an item, read as text in a chosen character set.</summary>
	public class Stream
	{
		byte[] _data = null;
		int _position = 0;
		string _charset = "Unicode";

		public void Open(object Source, ConnectModeEnum Mode, StreamOpenOptionsEnum Options, string UserName, string Password)
		{
			Record record = Source as Record;
			if (record == null || record.State != ObjectStateEnum.adStateOpen || Directory.Exists(record._path))
				throw Store.Error(Store.adErrIllegalOperation, "A stream opens from an open item record");
			_data = Store.Utf8.GetBytes(record.Text);
			_position = 0;
		}

		public int Position
		{
			get { return _position; }
			set { _position = value; }
		}

		/// <summary>As in ADO, the character set can only be changed at position 0.</summary>
		public string Charset
		{
			get { return _charset; }
			set
			{
				if (_position != 0)
					throw Store.Error(Store.adErrIllegalOperation, "Charset can only be set at position 0");
				_charset = value;
			}
		}

		/// <summary>Reads NumChars characters, or the rest when it is -1.</summary>
		public string ReadText(int NumChars)
		{
			string text = Encoding.GetEncoding(_charset).GetString(_data, _position, _data.Length - _position);
			if (NumChars >= 0 && NumChars < text.Length)
				text = text.Substring(0, NumChars);
			_position += Encoding.GetEncoding(_charset).GetByteCount(text);
			return text;
		}

		public void Close()
		{
			_data = null;
		}
	}
}
