// Stand-in for the Jet OLE DB provider, which Mono lacks: System.Data.OleDb's classes over
// Mono.Data.Sqlite, with only the members the site calls. Compiled into the site's assembly so that
// they take the place of System.Data's own (warning CS0436).
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection : IDisposable
	{
		internal readonly SqliteConnection connection;

		/// <summary>Opens the file that the connection string's Data Source names.</summary>
		public OleDbConnection(string connectionString)
		{
			string file = null;
			foreach (string part in connectionString.Split(';'))
				if (part.Trim().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
					file = part.Substring(part.IndexOf('=') + 1).Trim();
			connection = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
		}

		public void Open() { connection.Open(); }
		public void Close() { connection.Close(); }
		public void Dispose() { connection.Dispose(); }
	}

	public class OleDbParameterCollection
	{
		readonly SqliteCommand command;

		internal OleDbParameterCollection(SqliteCommand command)
		{
			this.command = command;
		}

		/// <summary>As in OLE DB, the name is not used: each ? is bound in the order added.</summary>
		public void AddWithValue(string parameterName, object value)
		{
			SqliteParameter parameter = new SqliteParameter();
			parameter.Value = value;
			command.Parameters.Add(parameter);
		}
	}

	public class OleDbCommand
	{
		readonly SqliteCommand command;
		public readonly OleDbParameterCollection Parameters;

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			command = new SqliteCommand(commandText, connection.connection);
			Parameters = new OleDbParameterCollection(command);
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(command.ExecuteReader());
		}
	}

	public class OleDbDataReader
	{
		readonly SqliteDataReader reader;

		internal OleDbDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public bool HasRows { get { return reader.HasRows; } }
		public bool Read() { return reader.Read(); }
		public void Close() { reader.Close(); }
		public bool IsDBNull(int i) { return reader.IsDBNull(i); }
		public string GetString(int i) { return Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture); }
		public byte GetByte(int i) { return Convert.ToByte(reader.GetValue(i)); }
		public int GetInt32(int i) { return Convert.ToInt32(reader.GetValue(i)); }

		public DateTime GetDateTime(int i)
		{
			object value = reader.GetValue(i);
			return value is DateTime ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
		}
	}
}
