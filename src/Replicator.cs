using System;
using System.Collections.Generic;
using System.Reflection;
using CMPNetModule;
using System.IO;

namespace ReplicatorModule
{
    /// <summary>
    /// Entry points exposed through the PSP attributes. Each call parses an argument string
    /// prefixed with the workspace path, validates it and runs one copy or existence test.
    /// </summary>
    [PSPClassAttribute("Exposed PSP class")]
    public class Replicator : CCustomerNetModuleBase
    {
        #region ctor
        public Replicator()
        {
        }
        #endregion


        #region PSP methods

        [PSPMethodAttribute("PSP Method")]
        public int ReplTextcopy(string arguments)
        {
            string substitutedText = string.Empty;
            
            // Any result other than exactly "TRUE" returns 2 before logging or touching the
            // database.
            this.Substitute("#(=isReplicator())", ref substitutedText);
            if (substitutedText != "TRUE")
            {
                return ((int)ResultCode.ERROR_SUCCESS_IS_NOT_DEFINED);
            }

            SetConnectionValues();

            // fetch the logPath from the Substitution
            List<Arg> argList = Util.ConvertToArgList(this.GetLogPath() + arguments, ReplInfo.GetAllowedCommands());
            // create Log singleton instance
            Log logInstance = Log.CreateInstance(argList[0].Value);
            // Any value other than "0" or "false" in any case turns info logging on. The flag is
            // only ever set here and never cleared, so it stays on for the rest of the process.
            string enableLogging = this.Substitute("$(REPLICATOR_LOG:-0)");
            if (enableLogging != "0" && enableLogging.ToUpper() != "FALSE")
            {
                logInstance.Logging = true;
            }

            // remove logpath from args list because it's not part of replication
            argList.RemoveAt(0);

            PrintLogHeader();

            // create the actual ReplInfo object
            ReplInfo replInfo = new ReplInfo(argList, false);
            // check all replInfo content
            int result = replInfo.Validate();
            if (result != 0)
            {
                return result;
            }

            // now we have all we need to create the DB connection
            DB db = new DB(replInfo.Server, replInfo.Database, replInfo.Login, replInfo.Password, this.GetTimeout());
            DB.Direction direction = DB.Direction.DEFAULT;
            if (replInfo.InSQLServer)
            {
                direction = DB.Direction.IN;
            }
            else if (replInfo.OutSqlServer)
            {
                direction = DB.Direction.OUT;
            }

            // note that $(WSPATH: ) is needed to get the current ws path
            string file = String.Empty;
            // The file name goes through substitution, so it may contain variables.
            this.Substitute(replInfo.File, ref file);
            // after having checked all precond, let's replicate
            try
            {
                // Retry count and reconnect timeout are the static values fixed by
                // SetConnectionValues. Any exception is logged and returned as -1.
                db.SQLCopy(replInfo.Table, replInfo.Column, replInfo.WhereClause, m_retryCount, m_reconnectTimeout, false, direction, file);
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
                return ((int)ResultCode.ERROR_SUCCESS_MINUS_ONE);
            }

            return ((int)ResultCode.ERROR_SUCCESS);
        }

        [PSPMethodAttribute("PSP Method")]
        public int HasFileInReplDocument(string arguments)
        {
            SetConnectionValues();

            // fetch the logPath from the Substitution
            List<Arg> argList = Util.ConvertToArgList(this.GetLogPath() + arguments, ReplInfo.GetAllowedCommands());

            // create Log singleton instance
            Log.CreateInstance(argList[0].Value);
            // remove logpath from args list because it's not part of replication
            argList.RemoveAt(0);

            PrintLogHeader();

            // create the actual ReplInfo object
            ReplInfo replInfo = new ReplInfo(argList, true);
            // check all replInfo content
            int result = replInfo.Validate();
            if (result != 0)
            {
                return result;
            }

            // now we have all we need to create the DB connection
            DB db = new DB(replInfo.Server, replInfo.Database, replInfo.Login, replInfo.Password, this.GetTimeout());

            try
            {
                DB.Existance exists = db.SQLCopy(replInfo.Table, replInfo.Column, replInfo.WhereClause, 
                    m_retryCount, m_reconnectTimeout, true, DB.Direction.DEFAULT, "");

                // Returns 1 if the document exists, 0 if not and -1 on an exception. A validation
                // failure returns its own positive code, so callers cannot treat every nonzero
                // value as "exists".
                return (exists == DB.Existance.EXISTS) ? 1 : 0;
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
                return ((int)ResultCode.ERROR_SUCCESS_MINUS_ONE);
            }
        }
        #endregion


        #region private methods

        private int GetTimeout()
        {
            // An unparsable setting makes TryParse store 0, which falls back to 30 below.
            int commandTimeout = 30;
            string commandTimeoutString = null;
            Substitute("#(INI:CONNECT:COMMANDTIMEOUT)", ref commandTimeoutString);
            if (commandTimeoutString != null)
            {
                Int32.TryParse(commandTimeoutString, out commandTimeout);
            }
            if (commandTimeout == 0) commandTimeout = 30;
            return commandTimeout;
        }

        private static void PrintLogHeader()
        {
            // The flag is static, so the header is written once per process. It is forced through
            // even when logging is off.
            if (m_isFirstCall)
            {
                Assembly thisExe = Assembly.GetExecutingAssembly();
                AssemblyName name = thisExe.GetName();
                AssemblyDescriptionAttribute descriptionAttr = (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(thisExe, typeof(AssemblyDescriptionAttribute));

                string header = string.Format("Autodesk, ReplTextcopy Version {0}, {1}", name.Version.ToString(), descriptionAttr.Description);
                Log.WriteLogMsg(header, true);
            }
            m_isFirstCall = false;
        }

        private void SetConnectionValues()
        {
            string substitutedText = string.Empty;

            // set retryCount and reconnectTimeout first.
            // this counter is static and shouldn't change for the same PSP cycle (from one to the next ReplTextCopy call for example)
            if (m_retryCount <= 0 || m_reconnectTimeout <= 0)
            {
                // REPL_CONNECTTRIES default to 3
                this.Substitute("$(REPL_CONNECTTRIES:-3)", ref substitutedText);
                if (substitutedText != null)
                {
                    m_retryCount = Int32.Parse(substitutedText);
                }
                if (m_retryCount <= 0)
                {
                    m_retryCount = 3;
                }
                // REPL_RECONNECTTIMEOUT default to 3600 (seconds)
                this.Substitute("$(REPL_RECONNECTTIMEOUT:-3600)", ref substitutedText);
                if (substitutedText != null)
                {
                   m_reconnectTimeout = Int32.Parse(substitutedText);
                }
                if (m_reconnectTimeout <= 0)
                {
                    m_reconnectTimeout = 3600;
                }
            }
        }

        /// <summary>
        /// Gets the log path as part of the argument string
        /// </summary>
        /// <returns></returns>
        private string GetLogPath()
        {
            string substitutedText = string.Empty;
            // The quotes keep a path containing spaces as one token, and the trailing space
            // separates it from the arguments. Since it has no leading '/' or '-', it becomes the
            // first Arg with no command, which callers read and then remove.
            this.Substitute("\"$(WSPATH:|+)\" ", ref substitutedText);

            return substitutedText;
        }


        private static int m_retryCount = 0;
        private static int m_reconnectTimeout = 0;
        private static bool m_isFirstCall = true;
        #endregion
    }
}
