// Stand-in for SQL Server and its client library: the members that the module
// calls, handing on to SQLite. A server and catalog name the SQLite file
// <Data Source>/<Initial Catalog>.db, which must exist. It runs the module's
// T-SQL: DATALENGTH, 0x.. and N'..' literals, TEXTPTR and UPDATETEXT.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// These properties can only be set here, whereas SqlClient's builder also lets them be
        /// read.
        /// </summary>
        public string ApplicationName { set { this["Application Name"] = value; } }
        public string UserID { set { this["User ID"] = value; } }
        public string Password { set { this["Password"] = value; } }
        public bool Pooling { set { this["Pooling"] = value; } }
        public int ConnectTimeout { set { this["Connect Timeout"] = value; } }

        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public string InitialCatalog
        {
            get { return Get("Initial Catalog"); }
            set { this["Initial Catalog"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? (string)value : null;
        }
    }

    public class SqlConnection
    {
        public SqlConnection(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            // Only Data Source and Initial Catalog are used here. The timeout, login and pooling
            // keywords have no effect, unlike SqlClient, which applies them when it connects.
            sqlite.DataSource = Path.Combine(builder.DataSource ?? "", builder.InitialCatalog + ".db");
            sqlite.Mode = SqliteOpenMode.ReadWrite;
            Connection = new SqliteConnection(sqlite.ConnectionString);
        }

        internal readonly SqliteConnection Connection;

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            // When the file cannot be opened this throws SqliteException, not the SqlException
            // that SqlClient throws when it cannot connect.
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class SqlParameter
    {
        public string ParameterName;
        public object Value;
    }

    public class SqlParameterCollection : List<SqlParameter>
    {
        /// <summary>
        /// The SqlDbType, and in the overload below the size, are ignored, unlike SqlClient, whose
        /// parameter keeps them as SqlDbType and Size.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = parameterName;
            Add(parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(parameterName, sqlDbType);
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            SqlParameter parameter = Add(parameterName, SqlDbType.Variant);
            parameter.Value = value;
            return parameter;
        }
    }

    public class SqlCommand
    {
        // a string literal (N'..' gives a plain one), a 0x.. binary literal or DATALENGTH
        private static readonly Regex m_literal = new Regex(@"(\bN)?'(?:[^']|'')*'|\b0x([0-9a-f]*)\b|\bDATALENGTH\b", RegexOptions.IgnoreCase);
        private static readonly Regex m_textPtr = new Regex(@"^\s*SELECT\s+TEXTPTR\s*\(\s*[\w\[\]]+\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex m_updateText = new Regex(@"^\s*UPDATETEXT\s+([\w\[\]]+)\.([\w\[\]]+)\s+(@\w+)\s+(@\w+)\s+(@\w+)\s+(@\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly SqlConnection m_connection;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            m_connection = connection;
        }

        public string CommandText;
        public int CommandTimeout = 30;
        public readonly SqlParameterCollection Parameters = new SqlParameterCollection();

        public object ExecuteScalar()
        {
            // TEXTPTR(column) gives a pointer that names the row: its rowid as bytes
            Match textPtr = m_textPtr.Match(CommandText);
            if (textPtr.Success)
            {
                // The pointer here is the rowid's 8 bytes, whereas SQL Server's TEXTPTR gives a
                // 16-byte binary value.
                object rowid = Create("SELECT rowid" + CommandText.Substring(textPtr.Length)).ExecuteScalar();
                return rowid == null ? null : BitConverter.GetBytes((long)rowid);
            }
            object result = Create(CommandText).ExecuteScalar();
            // Every integer result comes back as an int, and a value outside its range throws.
            // SqlClient instead gives the column's own type, such as long for bigint.
            return result is long ? Convert.ToInt32(result) : result;
        }

        public int ExecuteNonQuery()
        {
            // UPDATETEXT table.column @pointer @offset @delete @data: in the row that the
            // pointer names, delete @delete bytes at @offset and insert @data there
            Match updateText = m_updateText.Match(CommandText);
            if (updateText.Success)
            {
                GroupCollection names = updateText.Groups;
                SqliteCommand command = Create(string.Format(
                    "UPDATE {0} SET {1} = CAST(substr({1}, 1, {2}) || {4} || substr({1}, {2} + {3} + 1) AS BLOB) WHERE rowid = $row",
                    names[1], names[2], names[4], names[5], names[6]));
                command.Parameters.AddWithValue("$row", BitConverter.ToInt64((byte[])Parameters.Find(parameter => parameter.ParameterName == names[3].Value).Value, 0));
                return command.ExecuteNonQuery();
            }
            return Create(CommandText).ExecuteNonQuery();
        }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlDataReader(Create(CommandText).ExecuteReader(behavior));
        }

        private SqliteCommand Create(string sql)
        {
            SqliteCommand command = m_connection.Connection.CreateCommand();
            command.CommandTimeout = CommandTimeout;
            command.CommandText = m_literal.Replace(sql, match =>
            {
                if (match.Groups[1].Success)
                {
                    return match.Value.Substring(1);
                }
                if (match.Groups[2].Success)
                {
                    return "X'" + match.Groups[2].Value + "'";
                }
                return match.Value.StartsWith("'") ? match.Value : "length";
            });
            foreach (SqlParameter parameter in Parameters)
            {
                command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader m_reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public bool IsClosed
        {
            get { return m_reader.IsClosed; }
        }

        public bool Read()
        {
            return m_reader.Read();
        }

        public void Close()
        {
            m_reader.Close();
        }

        public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            return m_reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
        }

        /// <summary>
        /// The column's declared type as SQL Server names it: lower case, no length.
        /// </summary>
        public string GetDataTypeName(int i)
        {
            string name = m_reader.GetDataTypeName(i).ToLowerInvariant();
            int length = name.IndexOf('(');
            return (length < 0 ? name : name.Substring(0, length)).Trim();
        }
    }
}
