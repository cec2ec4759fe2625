using System;
using System.IO;
using System.Text;
using CMPNetModule;
using Microsoft.Data.Sqlite;
using Xunit;

// the module keeps static state (log folder, retry settings, host variables)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReplicatorModule.Tests
{
    /// <summary>
    /// Sets the host variables once and makes databases in the one WSPATH folder that the log keeps.
    /// </summary>
    internal static class Host
    {
        public static readonly string WsPath = Directory.CreateTempSubdirectory("replicator").FullName;

        static Host()
        {
            CCustomerNetModuleBase.Variables["=isReplicator()"] = "TRUE";
            CCustomerNetModuleBase.Variables["WSPATH"] = WsPath;
            CCustomerNetModuleBase.Variables["REPL_CONNECTTRIES"] = "2";
        }

        /// <summary>
        /// Creates a database with a table DOCS and returns the arguments that name its DATA column.
        /// </summary>
        public static string CreateDatabase(string name)
        {
            Execute(name, "create table DOCS (ID int, DATA image, DATA_ATTRIB nvarchar(100))");
            return "/S \"" + WsPath + "\" /D " + name + " /T DOCS /C DATA ";
        }

        public static object Execute(string database, string sql, byte[] data = null)
        {
            using SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(WsPath, database + ".db"));
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$data", (object)data ?? DBNull.Value);
            return command.ExecuteScalar();
        }

        public static string ErrorLog()
        {
            string text = "";
            foreach (string file in Directory.GetFiles(WsPath, "*.err"))
            {
                text += System.IO.File.ReadAllText(file, Encoding.Unicode);
            }
            return text;
        }

        public static string File(string name, int length)
        {
            string path = Path.Combine(WsPath, name);
            byte[] bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
