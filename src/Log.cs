/*
 * Appends timestamped messages to two per-day files through one shared instance: errors go to a
 * .err file, and info and verbose messages go to a .log file. CreateInstance must run before
 * anything is written; until then every static write method returns without output. Verbose
 * messages from WriteLogMsg are written only when the Logging flag is on or the caller forces
 * them.
 */
using System;
using System.IO;
using System.Text;

namespace ReplicatorModule
{
    class Log
    {
        #region record error and info messages to logfile methods

        public static void WriteError(string errmsg)
        {
            if (m_singleton != null)
            {
                m_singleton.WriteMsg(true, errmsg);
            }
        }

        public static void WriteInfo(string msg)
        {
            if (m_singleton != null)
            {
                m_singleton.WriteMsg(false, msg);
            }
        }
        #endregion

        #region logging

        /// <summary>
        /// Create singleton
        /// </summary>
        /// <param name="path"></param>
        private Log(string path)
        {
            m_isLogging = false;
            if (path == null)
            {
                // A null path yields bare file names, which resolve against the current working
                // directory.
                path = "";
            }

            DateTime dt = DateTime.Now;
            // The name is replicator_ followed by a four-digit year and a two-digit month and day,
            // all zero-padded. The date is taken once at construction, so a process running past
            // midnight keeps writing to the first day's files.
            string prefix = string.Format("replicator_{0}{1}{2}", dt.Year.ToString("D4"), dt.Month.ToString("D2"), dt.Day.ToString("D2"));
            m_errFile = Path.Combine(path, prefix + ".err");
            m_logFile = Path.Combine(path, prefix + ".log");
            m_errorHandlerCalled = false;
        }

        /// <summary>
        /// Only the first call's path takes effect; later calls return the existing instance and
        /// ignore their argument.
        /// </summary>
        public static Log CreateInstance(string path)
        {
            if (m_singleton == null)
            {
                m_singleton = new Log(path);

            }
            return m_singleton;
        }

        public static Log GetInstance()
        {
            return m_singleton;
        }

        public static void WriteLogMsg(string logmsg)
        {
            WriteLogMsg(logmsg, false);
        }

        public static void WriteLogMsg(string logmsg, bool bForce)
        {
            if (m_singleton != null)
            {
                if (m_singleton.m_isLogging || bForce)
                {
                    m_singleton.WriteMsg(false, logmsg);
                }
            }
        }

        private void WriteMsg(bool isErrmsg, string msg)
        {
            string strMsgPrefix = isErrmsg ? " ERROR: " : " ";
            string logfile = isErrmsg ? m_errFile : m_logFile;

            DateTime now = DateTime.Now;
            string time = now.ToString("dd'.'MM'.'yyyy HH':'mm':'ss");
            msg = time + ":\t Replcopy:" + strMsgPrefix + msg + Environment.NewLine;

            try
            {
                // Text is appended as UTF-16, and any exception from the write is caught and
                // dropped, so a failed log write never interrupts the caller.
                File.AppendAllText(logfile, msg, UnicodeEncoding.Unicode);
            }
            catch
            {
            }
        }
        #endregion

        #region properties

        public bool Logging
        {
            get
            {
                return m_isLogging;
            }
            set
            {
                m_isLogging = value;
            }
        }

        public bool ErrorHandlerCalled
        {
            get
            {
                return m_errorHandlerCalled;
            }
            set
            {
                m_errorHandlerCalled = value;
            }
        }

        #endregion

        #region fields

        private static Log m_singleton = null;
        private string m_errFile;
        private string m_logFile;

        private bool m_isLogging;
        private bool m_errorHandlerCalled;
        #endregion
    }
}
