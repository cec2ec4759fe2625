/*
 * Copies one text or binary column value of a single SQL Server row to a local file or from a
 * local file into that column, or only measures whether the value holds any data. Before any work,
 * SQLCopy checks two static per-server maps that throttle new connection attempts after repeated
 * failures. It then opens a pooled connection and, unless probing, reads the column with
 * sequential access to check its type. It streams the value out to the file, or resets the column
 * and writes the file in chunks with UPDATETEXT. A companion column whose name adds "_ATTRIB" to
 * the column name carries the file's times and attributes as text: it is parsed on the way out and
 * written on the way in.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace ReplicatorModule
{
    /// <summary>
    /// Each instance holds one server's connection settings, while the two static maps are shared
    /// by every instance and keyed by the server name, so throttling state carries across instances
    /// and calls.
    /// </summary>
    internal class DB
    {
        /// <summary>
        /// OUT copies the column into the file and IN copies the file into the column. With DEFAULT
        /// and no existence test, the method still connects, runs the select and checks the type,
        /// but copies nothing and returns NOT_TESTED.
        /// </summary>
        public enum Direction { DEFAULT, IN, OUT };
        /// <summary>
        /// EXISTS and DOES_NOT_EXIST are returned only when testExistenceOnly is set, and
        /// NOT_TESTED is returned otherwise.
        /// </summary>
        public enum Existance { EXISTS, DOES_NOT_EXIST, NOT_TESTED }

        /// <summary>
        /// Counts consecutive failed connection opens per server; it is incremented when Open
        /// throws and set back to 0 after any successful Open.
        /// </summary>
        private static Dictionary<string, long> m_serverTriesMap
                                        = new Dictionary<string, long>();
        
        /// <summary>
        /// Holds the time of the latest connection attempt per server, written before every attempt
        /// whether it succeeds or fails.
        /// </summary>
        private static Dictionary<string, DateTime> m_serverLastConnectMap
                                        = new Dictionary<string, DateTime>();
        
        private string m_server;
        private string m_dbName;
        private string m_login;
        private string m_password;
        /// <summary>
        /// Timeout in seconds, used as the connect timeout and as the CommandTimeout of every
        /// command the method runs.
        /// </summary>
        private int m_timeout;
        
        public DB(string server, string dbName, string login, string password, int timeout)
        {
            m_server = server;
            m_dbName = dbName;
            m_login = login;
            m_password = password;
            m_timeout = timeout;

            // Strip off the [ ] characters if they are there
            if (m_dbName != null && m_dbName.Length > 0 && 
                m_dbName.StartsWith("[") && m_dbName.EndsWith("]") )
            {
                // For example "[Sales]" becomes "Sales" for InitialCatalog; a name with only one
                // of the two brackets is kept as given.
                m_dbName = m_dbName.Substring(1, m_dbName.Length - 2);
            }
        }

        /**
         * This function copies data from or to the blob interface
         * on a SQL server.
         * The row to be copied is in the database in the form
         * SELECT COLUMN_NAME WHERE WHERE_COLUMN = 'WHERE_COLUMN_VALUE'
         * 
         * Returns the result of the "Exists" test, if there is
         * one being done, or NOT_TESTED
         */
        public DB.Existance SQLCopy(string table, 
                           string column,
                           List<WhereCondition> whereClause,
                           int retries,
                           int reconnectWaitTime,
                           bool testExistenceOnly, 
                           Direction direction, 
                           string filePath)
        {    
            // Used as the GetBytes read size on the way out, the file read size on the way in, and
            // the declared size of the @Bytes parameter.
            int CHUNK_SIZE = 4096;
            
            //Save the server connect time and number of connect tries
            //since we reset in between server calls to the same 
            //database
            if (!m_serverTriesMap.ContainsKey(m_server))
            {
                m_serverTriesMap[m_server] = 0;
            }
            // The failure count is read before this attempt, so the gate below sees only earlier
            // failures.
            long tries = m_serverTriesMap[m_server];           
            DateTime currentDateTime = DateTime.Now;
            
            if (!m_serverLastConnectMap.ContainsKey(m_server))
            {
                // On the first call for a server the last attempt time is now, so nextConnectTime
                // lies reconnectWaitTime seconds ahead; with retries of 0 and a positive wait,
                // even this first call is refused.
                m_serverLastConnectMap[m_server] = currentDateTime;
            }

            DateTime lastConnectTime = m_serverLastConnectMap[m_server];
            DateTime nextConnectTime = lastConnectTime.AddSeconds(reconnectWaitTime);
     
            if(Log.GetInstance().Logging) 
            {
                string loginfo 
                        = string.Format("Connect to SQL Server {0}, " +
                            "nr of tries {1}, " +
                            "current time {2}, next connect time {3}, " +
                            "REPL_CONNECTTRIES={4}, REPL_RECONNECTTIMEOUT={5}", 
                            m_server, tries, currentDateTime.ToString(), 
                            nextConnectTime.ToString(), retries, reconnectWaitTime);
                Log.WriteLogMsg(loginfo);
            }
            
            // Example with retries 3 and wait 60: after three failed opens, tries is 3 and any
            // call within 60 seconds of the last attempt throws without connecting. After 60
            // seconds one attempt is allowed, and if it fails too (tries 4) the next 60 seconds
            // are blocked again. A wait of 0 or less never blocks.
            if (tries >= retries && currentDateTime < nextConnectTime)
            {
                throw new Exception("Too many connect retries");
            }
 

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader sqlRead = null;
            string query;
            SqlConnectionStringBuilder connectionString = null;
            
            try
            {
                // Recording the attempt time before opening makes the wait window count from the
                // latest attempt, successful or not.
                m_serverLastConnectMap[m_server] = currentDateTime;
                connectionString = new SqlConnectionStringBuilder();
                
                connectionString.ApplicationName = "AimSqlTextcopy";
                connectionString.UserID = m_login;
                connectionString.Password = m_password;
                connectionString.DataSource = m_server;
                connectionString.InitialCatalog = m_dbName;
                // With pooling on, the Close in the finally block returns the connection to the
                // pool rather than ending it.
                connectionString.Pooling = true;
                connectionString.ConnectTimeout = m_timeout;
                try 
                {
                    conn = new SqlConnection(connectionString.ConnectionString);
                    conn.Open();
                } 
                catch (Exception e) 
                {
                    // Only a failed Open raises the count; failures in later queries leave it
                    // unchanged.
                    m_serverTriesMap[m_server] = tries + 1;
                    SqlConnectionStringBuilder logConnectionString =
                        new SqlConnectionStringBuilder(connectionString.ConnectionString);
                    // Masks the password in a copy of the connection string, so the logged line
                    // shows asterisks instead of it.
                    logConnectionString.Password = "*****";
                    Log.WriteError("Could not connect to SQL Server '" 
                            + m_server + "', connectstring = " 
                            + logConnectionString.ConnectionString+ "\n\t\treason:" + e.Message );
                    throw e;
                }
                //Reset the server tries since we got a connection
                m_serverTriesMap[m_server] = 0;
            
                // The same where text goes into every later statement, so each probe, reset, read,
                // pointer fetch and attribute update targets the same row.
                string whereString = Util.WhereClauseToString(whereClause);
                
                
                if (testExistenceOnly) 
                {
                    // ExecuteScalar gives null when no row matches and DBNull when the column is
                    // NULL; both leave existanceValue at 0. If several rows match, only the first
                    // row's length is used.
                    query = "select DATALENGTH(" + column + ") from " +
                             table + " where " + whereString;
                    
                    cmd = new SqlCommand(query, conn);
                    cmd.CommandTimeout = this.m_timeout;
                    long existanceValue = 0;
                    try 
                    {
                        object length = cmd.ExecuteScalar();
                        if (length != null && length != DBNull.Value)
                        {
                            existanceValue = Convert.ToInt64(length);
                        }
                    } 
                    catch 
                    {
                        string message = "Check data length of database " + 
                                 m_server + "."
                                 + m_dbName + " failed, select statement: " + query;
                        
                        Log.WriteInfo(message);
                        
                        // The bare throw rethrows the original exception after logging; the
                        // finally block still closes the connection.
                        throw;
                    }
                    
                    string message2 = "Check data length of database" + 
                             m_server + "."
                             + m_dbName + " is " + existanceValue +
                             ", select statement: " + query;
                    
                    Log.WriteInfo(message2);
                    // A missing row, a NULL value and a zero-length value all count as
                    // DOES_NOT_EXIST.
                    if (existanceValue == 0)
                    {
                        return Existance.DOES_NOT_EXIST;
                    } 
                    return Existance.EXISTS;
                }
                
                /* 
                 * With IN, we have to reset the record, in case the file is not there!
                 */ 
                if (direction == Direction.IN)
                {
                    query = "select COUNT(*) from " +  table + " where " + whereString;
                    cmd = new SqlCommand(query, conn);
                    cmd.CommandTimeout = this.m_timeout;
                    // The cast works because COUNT(*) yields an int value.
                    int resultCount = (int)cmd.ExecuteScalar();

                    // When no row matches, one is inserted with the column set to the single byte
                    // 0x00 and each where column set to its condition value. The values are
                    // appended verbatim, so each Value must already be a valid SQL literal.
                    if (resultCount == 0)
                    {
                        // To reset, we have to insert the entry in the table
                        StringBuilder insertStatementSB = new StringBuilder();
                        insertStatementSB.Append("insert into " + 
                                    table + " (" +  column);
                        foreach (WhereCondition whereCondition in whereClause)
                        {
                            insertStatementSB.Append(", " + whereCondition.Column);
                        }

                        insertStatementSB.Append(") values (0x00");

                        foreach (WhereCondition whereCondition in whereClause)
                        {
                            insertStatementSB.Append(", " + whereCondition.Value);
                        }

                        insertStatementSB.Append(")");
                        Log.WriteInfo("No entry in the database, inserting: " + 
                                insertStatementSB.ToString());
                        
                        cmd = new SqlCommand(insertStatementSB.ToString(), conn);
                        cmd.CommandTimeout = m_timeout;
                        cmd.ExecuteNonQuery();
                    } 
                    else if (resultCount > 1)
                    {
                        // More than one matching row is refused, because the copy addresses
                        // exactly one value.
                        Log.WriteError("Query result more than one entry: " 
                                          + query);
                        throw new Exception("Query result more than one entry: " 
                                          + query);
                    }
                    else
                    {
                        // To reset, we have to update the entry in the table
                        string updateStatement = "update " + 
                                    table + " set " + column + "=0x00 where " + 
                                    whereString;
                        
                        // An existing row has its column cut to the single byte 0x00, the same
                        // starting state as a freshly inserted row, which the first UPDATETEXT
                        // chunk relies on.
                        Log.WriteInfo("One entry found in table " + table + 
                                ", resetting column " + 
                                column + ": " + updateStatement);
                        
                        cmd = new SqlCommand(updateStatement, conn);
                        cmd.CommandTimeout = this.m_timeout;
                        cmd.ExecuteNonQuery();
                    }
                }
                
                // This select runs for every direction; it confirms that a row exists and supplies
                // the column type that is checked below.
                query = "select " + column + " from " + table + 
                        " where " + whereString;
                
                cmd = new SqlCommand(query, conn);
                cmd.CommandTimeout = this.m_timeout;
                /* 
                 * When fetching the blob, we need to use the 
                 * CommandBehavior.SequentialAccess option
                 */
                {
                    try
                    {   
                        // SequentialAccess streams the column instead of buffering the whole row,
                        // so GetBytes must read it in rising offset order, as the loop below does.
                        sqlRead = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                    }
                    catch(Exception e)
                    {
                        Log.WriteError("Query execution failed: " +
                                        query + "\n\t\treason: " + e.Message);
                        throw e;
                    }
                    
                    // For IN this should always find a row, because the reset above inserted or
                    // updated one.
                    if (!sqlRead.Read())
                    {
                        /* 
                         * Fail on any failure of query
                         */
                        Log.WriteError("Query results failed: " + query);
                        throw new Exception("Query results failed: " + query);
                    }

                    // The server's type name for column 0 is matched exactly against the six
                    // accepted names; any other type throws.
                    string datatype = sqlRead.GetDataTypeName(0);
                    
                    if(!(datatype.Equals("nvarchar") || datatype.Equals("varchar")
                       || datatype.Equals("image") || datatype.Equals("ntext")
                       || datatype.Equals("text") || datatype.Equals("varbinary")))
                    {
                        Log.WriteError("Specified column is not a text or image column: "
                                      + query);
                        throw new Exception("Specified column is not a text or image column: " 
                                          + query);
                    }

                    // This buffer serves only the OUT path; the IN path replaces it with arrays
                    // from ReadBytes.
                    byte[] buffer = new byte[CHUNK_SIZE];

                    /* 
                     * Write the data out to the file if copying from the 
                     * database
                     */
                    if (direction == Direction.OUT)
                    {
                        FileStream fileWriter = null;
                        long dataIndex = 0;
                        try
                        {
                            
                            /*
                             * If the destination file is read only,
                             * we need to turn the attibutes off to
                             * save a new one
                             */
                            if (File.Exists(filePath))
                            {
                                // Clearing the read-only flag lets FileMode.Create truncate the
                                // existing file; the stored attributes from the _ATTRIB column are
                                // applied afterwards.
                                FileAttributes attributes = 
                                            File.GetAttributes(filePath);
                                if ((attributes & FileAttributes.ReadOnly)  != 0)
                                {
                                    File.SetAttributes(filePath, 
                                                 attributes &
                                                 ~FileAttributes.ReadOnly);
                                }
                            }

                            /*
                             * Create the file that we are overwriting
                             * and set the file attribs after
                             */
                            fileWriter = File.Open(filePath, FileMode.Create);

                            long bytesWritten = 0;
                            // GetBytes returns the number of bytes copied, at most CHUNK_SIZE, and
                            // 0 past the end. For a 10000-byte value the reads return 4096, 4096,
                            // 1808 and 0, leaving dataIndex at 10000.
                            while ((bytesWritten = 
                                    sqlRead.GetBytes(0, dataIndex, buffer, 
                                                    0, CHUNK_SIZE)) > 0)
                            {
                                fileWriter.Write(buffer, 0, (int)bytesWritten);
                                dataIndex += bytesWritten;
                            }
                            fileWriter.Close();
                            // The reader is closed here because the connection must be free of an
                            // open reader before the _ATTRIB query runs on it.
                            sqlRead.Close();
                        } 
                        catch (Exception e)
                        {
                            // Only the file is closed here; the reader is left to the finally
                            // block.
                            if (fileWriter != null)
                            {
                                fileWriter.Close();
                            }
                            Log.WriteError("Error writing file from database, reason: " + e.Message);
                            throw e;
                        }

                        try
                        {
                            FileInfo fileInfoObj = new FileInfo(filePath);

                            Log.WriteLogMsg("After write out, file is "
                                               + fileInfoObj.Length 
                                               + " bytes long.");
                            // dataIndex is the total read from the column, so a file whose length
                            // on disk differs from it is deleted rather than kept partly written.
                            if (fileInfoObj.Length != dataIndex)
                            {
                                try 
                                {
                                    fileInfoObj.Delete();
                                } 
                                catch (Exception e) 
                                {
                                    Log.WriteError("Cannot remove file '" + filePath + "'. Cause: " 
                                            + e.Message);
                                }
                                
                                string message = 
                                     string.Format("Could not write the file completely, " +
                                                   "delete the file! " +
                                                   "\n\t\tresulting File length: {0}, " +
                                                   "bytes written: {1}", 
                                                   fileInfoObj.Length, dataIndex);
     
                                Log.WriteError(message);
                                throw new Exception(message);
                            }
                            
                            // The companion column must exist under the data column's name plus
                            // "_ATTRIB" and hold the text that BlobAttributes.Parse reads.
                            query = "select " + column + 
                                     "_ATTRIB from " + table + " where " + whereString;
                                                    
                            cmd = new SqlCommand(query, conn);
                            cmd.CommandTimeout = this.m_timeout;
                            string attribs = (string)cmd.ExecuteScalar();
                            
                            // When Parse returns null, the file keeps the times and attributes the
                            // file system gave it on creation.
                            BlobAttributes blobAttributes = BlobAttributes.Parse(attribs);
                            if (blobAttributes != null)
                            {
                                fileInfoObj.LastAccessTime = blobAttributes.LastAccessTime;
                                fileInfoObj.LastWriteTime = blobAttributes.ModTime;
                                fileInfoObj.CreationTime = blobAttributes.CreateTime;
                                fileInfoObj.Attributes = (FileAttributes)blobAttributes.Attributes;
                            }
                        } 
                        catch (Exception e) 
                        {
                            // Any failure in the length check or attribute step is logged here and
                            // not rethrown.
                            Log.WriteError("Cannot set file attribs of file " + filePath
                                    + "\n\t\treason: " + e.Message );
                        }

                        Log.WriteLogMsg("Data copied out of SQL Server " + datatype 
                                + " column into file '" + filePath + "'");

                    } 
                    else if (direction == Direction.IN) 
                    {
                        // The reader must be closed before TEXTPTR and UPDATETEXT can run on the
                        // same connection.
                        sqlRead.Close();
                        query = "SELECT TEXTPTR(" + column + ") FROM " 
                                + table + " WHERE "
                                + whereString;

                        // Get the pointer and timestamp columns
                        cmd = new SqlCommand(query, conn);
                        cmd.CommandTimeout = m_timeout;
                        // TEXTPTR yields the 16-byte pointer that fills the Binary(16) @Pointer
                        // parameter below.
                        byte[] pointer = (byte[])cmd.ExecuteScalar();

                        if (pointer == null)
                        {
                            string message = "Text or image pointer and timestamp retrieval failed. "
                                            + cmd.CommandText;
                            Log.WriteError(message);
                            throw new Exception(message);
                        }

                        FileStream fileReader = null;
                        BinaryReader binaryFileReader = null;
                        FileInfo fileInfoObj = null;

                        try
                        {
                            fileInfoObj = new FileInfo(filePath);
                            fileReader = fileInfoObj.OpenRead(); 
                            binaryFileReader = new BinaryReader(fileReader); 

                            Log.WriteLogMsg("File '" + filePath + "' opened for read.");
                            Log.WriteLogMsg("File is " + fileInfoObj.Length 
                                             + " bytes long.");
                            
                            // UPDATETEXT takes the pointer, then the insert offset, then the
                            // number of bytes to delete at that offset, then the data. @OverWrite
                            // is therefore the delete length, and @Offset is where each chunk is
                            // inserted.
                            query = "UPDATETEXT " + table + "." + column 
                                    + " @Pointer @Offset @OverWrite @Bytes";

                            cmd = new SqlCommand(query, conn);
                            cmd.CommandTimeout = this.m_timeout;

                            SqlParameter parmPointer = 
                                cmd.Parameters.Add("@Pointer", 
                                                    SqlDbType.Binary,16);

                            SqlParameter parmBytes = 
                                cmd.Parameters.Add("@Bytes", 
                                                    SqlDbType.Image, 
                                                    CHUNK_SIZE);

                            SqlParameter parmOffset = 
                                cmd.Parameters.Add("@Offset", 
                                                    SqlDbType.Int);

                            SqlParameter parmOverWrite = 
                                cmd.Parameters.Add("@OverWrite", 
                                                    SqlDbType.Int);
    
                            parmPointer.Value = pointer;


                            // ReadBytes returns fewer than CHUNK_SIZE bytes for the last part of
                            // the file and an empty array at the end, which stops the loop.
                            buffer = binaryFileReader.ReadBytes(CHUNK_SIZE);
                            long dataIndex = 0;
                            int bytesRead = buffer.Length;
   
                            /*
                             * We are going to wipe out the 
                             * original since we know we are
                             * overwriting
                             */
                            parmOverWrite.Value = 1;
                            // Example with a 10000-byte file over the one-byte 0x00 placeholder:
                            // the first call inserts 4096 bytes at offset 0 and deletes 1 byte,
                            // which removes the placeholder. The later calls insert 4096 bytes at
                            // offset 4096 and 1808 bytes at offset 8192, with nothing deleted, so
                            // the value ends at exactly 10000 bytes. For an empty file the loop
                            // never runs and the column stays 0x00.
                            while (bytesRead > 0)
                            {
                                /*
                                 * Set up the @Offset value to point to 
                                 * the start of the new chunk
                                 */
                                parmOffset.Value = dataIndex;
                                /* 
                                 * And setup the new chunk with the 
                                 * byte output
                                 */
                                parmBytes.Value = buffer;

                                // Each call sends the current buffer, whose length equals
                                // bytesRead, so the short last chunk is sent at its true size.
                                cmd.ExecuteNonQuery();

                                /* 
                                 * Go to the next chunk of the SQL I/O
                                 */
                                dataIndex += bytesRead;
                                
                                /* 
                                 * Go to the next chunk of the file
                                 */
                                buffer = binaryFileReader.ReadBytes(CHUNK_SIZE);
                                bytesRead = buffer.Length;

                                /*
                                 * Change the overwrite parameter for all
                                 * subsequent writes
                                 */
                                parmOverWrite.Value = 0;
                            }

                            // The readers are closed before the attribute update; fileInfoObj
                            // stays usable because it only describes the path.
                            binaryFileReader.Close();
                            fileReader.Close();

                        } 
                        catch (Exception e)
                        {
                            // Closes whichever readers were opened before the failure, then logs
                            // and rethrows, so no attributes are written for a failed upload.
                            if (fileReader != null)
                            {
                                fileReader.Close();
                            }
                            if (binaryFileReader != null)
                            {
                                binaryFileReader.Close();
                            }
                            Log.WriteError("Text or image write failed, reason: " + e.Message);
                            throw e;
                        }
                        
                        // Captures the file's creation, write and access times and its attribute
                        // flags, mirroring what the OUT path restores from the _ATTRIB text.
                        BlobAttributes blobAttributes = 
                                            new BlobAttributes(fileInfoObj.CreationTime,
                                                               fileInfoObj.LastWriteTime,
                                                               fileInfoObj.LastAccessTime,
                                                               (int)fileInfoObj.Attributes);
                        
                        
                        String timestampStatement = "update " + table + 
                                    " SET " + 
                                    column + "_ATTRIB = @Attrib" + 
                                    " WHERE " + whereString;
                     
                        cmd = new SqlCommand(timestampStatement, conn);
                        cmd.CommandTimeout = this.m_timeout;
                        // The attribute text is passed as a parameter, while table, column and
                        // where text are still concatenated into the statement.
                        cmd.Parameters.AddWithValue("@Attrib", blobAttributes.ToString());
                        cmd.ExecuteNonQuery();

                        Log.WriteLogMsg("Data copied into SQL Server " + datatype 
                                + " column from file '" + filePath + "'");
                    }
                }
            } 
            finally 
            {
                // This runs on every exit, including the early existence returns and any
                // exception, so the reader and the pooled connection are always released.
                if (sqlRead != null && !sqlRead.IsClosed)
                    sqlRead.Close();
                if (conn != null && conn.State == ConnectionState.Open) 
                   conn.Close();
            }
            // Reached after an IN or OUT copy and after a DEFAULT run that copied nothing.
            return Existance.NOT_TESTED;
        }
    }
}
