/*
 * Turns parsed command-line arguments into replication settings and checks that they are complete.
 * The constructor feeds the Arg list through InterpretArgs, which maps each single-letter command
 * to a field. Callers then call Validate and use the read-only properties only when it returns 0.
 * GetAllowedCommands supplies the letters that Util.ConvertToArgList accepts, so these two lists
 * together decide which options reach this class.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ReplicatorModule
{
    /// <summary>
    /// This class contains constraint data
    /// </summary>
    internal class ReplInfo
    {
        #region ctor

        /// <summary>
        /// testExistanceOnly relaxes Validate so that no file argument is needed, as in
        /// HasFileInReplDocument, which only checks whether the blob exists.
        /// </summary>
        public ReplInfo(List<Arg> argList, bool testExistanceOnly)
        {
            m_testExistanceOnly = testExistanceOnly;
            InterpretArgs(argList);
        }

        /// <summary>
        /// Checks whether the object was created with all constraints necessary
        /// for replication.
        /// </summary>
        /// <returns>0 means success, everything else means failure and indicates the problem</returns>
        public int Validate()
        {
            // The checks run in a fixed order, and the first failure is logged and returned. A
            // call missing both table and column therefore reports only ERROR_TABLE_UNKNOWN (11).
            if (m_table == null)
            {
                Log.WriteError("You did not specify a table.");
                return (int)ResultCode.ERROR_TABLE_UNKNOWN;
            }

            if (m_column == null)
            {
                Log.WriteError("You did not specify a column.");
                return (int)ResultCode.ERROR_BLOB_UNKNOWN;
            }

            // Only the presence of the W option is checked here. A W value that ParseWhereClause
            // cannot split into col=value pairs gives an empty list, which still passes.
            if (m_whereClause == null)
            {
                Log.WriteError("You did not specify a where clause.");
                return (int)ResultCode.ERROR_NO_WHERE_CLAUSE;
            }
            if (m_file == null && !m_testExistanceOnly)
            {
                Log.WriteError("You did not specify a file.");
                return (int)ResultCode.ERROR_NO_FILE_PARAMETER_OR_MISSING_INFO;
            }
            if (m_inSQLServer && m_outSQLServer)
            {
                Log.WriteError("You cannot specify both 'in' and 'out' directions.");
                return (int)ResultCode.ERROR_SPECIFY_EITHER_DIRECTION_IN_OR_OUT;
            }

            // ChunkSize stays at int.MaxValue when K is absent. A K value that is not a number
            // leaves 0 after TryParse and fails here, and so does a value such as 512.
            if (m_chunkSize < OPTION_CHUNK_MIN)
            {
                Log.WriteError(String.Format("Your specified chunk size of '{0}'  bytes is too small.", m_chunkSize));
                return (int)ResultCode.ERROR_CHUNK_SIZE_TOO_SMALL;
            }


            return (int)ResultCode.ERROR_SUCCESS;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Options are matched case-insensitively by uppercasing Command in place on the caller's
        /// Arg objects. When an option repeats, the last value wins. The L and Z letters allowed by
        /// GetAllowedCommands have no branch here and are ignored.
        /// </summary>
        private void InterpretArgs(List<Arg> args)
        {
            foreach (Arg arg in args)
            {
                arg.Command = arg.Command.ToUpper();
                // Server
                if (arg.Command == OPTION_SERVER)
                {
                    m_server = arg.Value;
                }
                // User
                else if (arg.Command == OPTION_USER)
                {
                    m_login = arg.Value;
                }
                // Password
                else if (arg.Command == OPTION_USERPASSWORD)
                {
                    m_password = arg.Value;
                }
                // Database
                else if (arg.Command == OPTION_DATABASE)
                {
                    m_database = arg.Value;
                }
                // Table
                else if (arg.Command == OPTION_TABLE)
                {
                    m_table = arg.Value;
                }
                // Column
                else if (arg.Command == OPTION_COLUMN)
                {
                    m_column = arg.Value;
                }
                // WhereClause
                else if (arg.Command == OPTION_WHERE)
                {
                    // The value is split into column/value pairs, with quotes kept. For example,
                    // "id=5 AND name='a b'" gives (id, 5) and (name, 'a b').
                    m_whereClause = Util.ParseWhereClause(arg.Value);
                }
                // File
                else if (arg.Command == OPTION_FILE)
                {
                    m_file = arg.Value;
                }
                // In
                else if (arg.Command == OPTION_BLOBIN)
                {
                    m_inSQLServer = true;
                }
                // Out
                else if (arg.Command == OPTION_BLOBOUT)
                {
                    m_outSQLServer = true;
                }
                // Chunk, ( k because b and c are taken)
                else if (arg.Command == OPTION_CHUNK)
                {
                    long.TryParse(arg.Value, out m_chunkSize);
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns a table of allowed commands.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllowedCommands()
        {
            // The list is built once and cached in a static field. Both cases of each letter are
            // listed because Util matches commands with a case-sensitive prefix test.
            if (m_allowedCommands == null)
            {
                m_allowedCommands = new List<string>();

                // There are different possibilites of constraints that call 
                // the text copy module - depending whether the developer 
                // call is reserved, it can because of the called object type (file, dataset, ..) be different.

                // case arguments: /S servername /U user /P password /D database  

                m_allowedCommands.Add("s");
                m_allowedCommands.Add("S");
                m_allowedCommands.Add("u");
                m_allowedCommands.Add("U");
                m_allowedCommands.Add("p");
                m_allowedCommands.Add("P");
                m_allowedCommands.Add("d");
                m_allowedCommands.Add("D");
                m_allowedCommands.Add("t");
                m_allowedCommands.Add("T");
                m_allowedCommands.Add("c");
                m_allowedCommands.Add("C");
                m_allowedCommands.Add("w");
                m_allowedCommands.Add("W");
                m_allowedCommands.Add("f");
                m_allowedCommands.Add("F");
                m_allowedCommands.Add("k");
                m_allowedCommands.Add("K");
                m_allowedCommands.Add("i");
                m_allowedCommands.Add("I");
                m_allowedCommands.Add("o");
                m_allowedCommands.Add("O");
                m_allowedCommands.Add("l");
                m_allowedCommands.Add("L");
                m_allowedCommands.Add("z");
                m_allowedCommands.Add("Z");
            }
            return m_allowedCommands;
        }

        #endregion

        #region fields

        /// <summary>
        /// These letters are compared against the uppercased Arg.Command. Each one must also appear
        /// in GetAllowedCommands, or the parser drops it before it gets here.
        /// </summary>
        private const string OPTION_SERVER = "S";
        private const string OPTION_USER = "U";
        private const string OPTION_USERPASSWORD = "P";
        private const string OPTION_DATABASE = "D";
        private const string OPTION_TABLE = "T";
        private const string OPTION_COLUMN = "C";
        private const string OPTION_WHERE = "W";
        private const string OPTION_FILE = "F";
        private const string OPTION_BLOBIN = "I";
        private const string OPTION_BLOBOUT = "O";
        private const string OPTION_CHUNK = "K";
        private const long OPTION_CHUNK_MIN = 1024;
        /// <summary>
        /// Used only as the default value of m_chunkSize.
        /// </summary>
        private const long OPTION_CHUNK_MAX = int.MaxValue;

        private static List<string> m_allowedCommands;
        private bool m_testExistanceOnly;

        private string m_server;
        private string m_login;
        private string m_password;
        private string m_database;
        private string m_table;
        private string m_column;

        /// <summary>
        /// Stays null until a W option is seen; Validate treats null as no where clause given.
        /// </summary>
        private List<WhereCondition> m_whereClause;

        private string m_file;
        private bool m_inSQLServer;
        private bool m_outSQLServer;

        public string Server
        {
            get
            {
                return m_server;
            }
        }
        public string Login
        {
            get
            {
                return m_login;
            }
        }
        public string Password
        {
            get
            {
                return m_password;
            }
        }
        public string Database
        {
            get
            {
                return m_database;
            }
        }
        public string Table
        {
            get
            {
                return m_table;
            }
        }
        public string Column
        {
            get
            {
                return m_column;
            }
        }
        public List<WhereCondition> WhereClause
        {
            get
            {
                return m_whereClause;
            }
        }
        public string File
        {
            get
            {
                return m_file;
            }
        }
        public bool InSQLServer
        {
            get
            {
                return m_inSQLServer;
            }
        }
        public bool OutSqlServer
        {
            get
            {
                return m_outSQLServer;
            }
        }
        public long ChunkSize
        {
            get
            {
                return m_chunkSize;
            }
        }

        private long m_chunkSize = OPTION_CHUNK_MAX;  // in bytes
        #endregion

    }
}
