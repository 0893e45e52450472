/*
 * Wraps one MySQL connection handle and the result sets opened on it, calling the C API through a
 * MySqlAPI instance chosen by the constructor. Each constructor picks the API and whether the
 * handle is pooled, then connects at once through startServer. Statements go through execute,
 * which selects the database and sends UTF-8 bytes. executeQuery keeps its result set in
 * resultSets until freeResultSet, stopServer or Reconnect frees it. readNextRow stores the current
 * row's pointers in the Query and the read methods index into that row, so readNextRow must have
 * returned true first.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BrateVan.Structs;
using BrateVan.CWrappers.MySql;

namespace BrateVan.CWrappers
{
    /// <summary>
    /// access to MySQL through its C API: a server (MySqlAPIServer, connections kept in ConnectionPool)
    /// or the embedded server on the data folder DataRoot.path (MySqlAPIEmbedded)
    /// </summary>
    /// <remarks>errors of the server are thrown as MySqlException</remarks>
    public class MySqlWrapperUniversal : MySqlWrapper
    {
        public static string DEFAULT_CHARSET = "utf8";
        public static string DEFAULT_COLLATION = "utf8_czech_ci";

        /// <summary>
        /// The flags 2^16 and 2^17 let one query carry several statements and return several
        /// results, which executeScript and skipMoreResults then step through.
        /// </summary>
        private const uint CLIENT_MULTI_STATEMENTS = 65536;
        private const uint CLIENT_MULTI_RESULTS = 131072;

        /// <summary>
        /// C 'unsigned long' (lengths of fetch_lengths) is 64-bit on 64-bit Unix, 32-bit elsewhere
        /// </summary>
        private static readonly bool longIs64Bit = IntPtr.Size == 8 && Environment.OSVersion.Platform == PlatformID.Unix;

        private MySqlAPI api;
        private IntPtr connection = IntPtr.Zero;
        /// <summary>
        /// True only for the server constructor; it decides whether stopServer hands the handle
        /// back to ConnectionPool or closes it.
        /// </summary>
        private bool pooled;
        private string host;
        private uint port;
        private string user;
        private string password;
        private string dataRoot;
        /// <summary>
        /// Holds the result sets from executeQuery that are not yet freed, as raw IntPtr values.
        /// freeResultSet removes each one once, so freeing the same handle a second time does
        /// nothing.
        /// </summary>
        private ArrayList resultSets = new ArrayList();

        /// <summary>
        /// embedded server on the data folder DataRoot.path
        /// </summary>
        public MySqlWrapperUniversal()
        {
            dataRoot = DataRoot.path;
            api = new MySqlAPIEmbedded(dataRoot);
            pooled = false;
            // Here host, user and password stay null and port stays 0, and connect passes them to
            // real_connect as they are.
            startServer();
        }

        /// <summary>
        /// MySQL server
        /// </summary>
        public MySqlWrapperUniversal(string host, uint port, string user, string password)
        {
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
            api = new MySqlAPIServer();
            pooled = true;
            startServer();
        }

        #region connection

        public void startServer()
        {
            if (connection != IntPtr.Zero)
                return;
            if (pooled)
                connection = ConnectionPool.GetConnection(api);
            if (connection == IntPtr.Zero)
                connection = connect();
        }

        private IntPtr connect()
        {
            IntPtr handle = api.init(IntPtr.Zero);
            if (handle == IntPtr.Zero)
                throw new MySqlException(ErrorCodes.ER_OUT_OF_RESOURCES, null, null, "Cannot initialize MySQL connection");
            // No default database or socket is given; execute selects a database when a statement
            // names one.
            if (api.real_connect(handle, host, user, password, null, port, null, CLIENT_MULTI_STATEMENTS | CLIENT_MULTI_RESULTS) == IntPtr.Zero)
            {
                // errno and error are read before close because they come from the handle that
                // close releases.
                MySqlException exception = new MySqlException(api.errno(handle), null, null, api.error(handle));
                api.close(handle);
                throw exception;
            }
            byte[] setNames = Encoding.ASCII.GetBytes("SET NAMES " + DEFAULT_CHARSET);
            // Sets the connection charset to utf8 so the server reads the UTF-8 bytes that execute
            // sends as such.
            api.real_query(handle, setNames, (uint)setNames.Length);
            return handle;
        }

        public void stopServer()
        {
            // Open result sets are freed first, even when no handle is held, since they belong to
            // the connection being released.
            freeResultSets();
            if (connection == IntPtr.Zero)
                return;
            if (pooled)
                ConnectionPool.PutConnection(connection);
            else
                api.close(connection);
            connection = IntPtr.Zero;
        }

        public void Dispose()
        {
            stopServer();
        }

        public void End()
        {
            stopServer();
            // Beyond stopServer, this empties the pool for this API and releases the C library's
            // per-thread state for the calling thread.
            FreeConnections();
            api.thread_end();
        }

        public void FreeConnections()
        {
            if (pooled)
                ConnectionPool.FreeAllConnections(api);
        }

        public void Reconnect()
        {
            // Always closes the current handle, pooled or not, and opens a direct connection with
            // connect instead of taking one from the pool. Since pooled is unchanged, stopServer
            // later puts the new handle into the pool.
            freeResultSets();
            if (connection != IntPtr.Zero)
                api.close(connection);
            connection = IntPtr.Zero;
            connection = connect();
        }

        public string GetConnectionsInfo()
        {
            return "server: " + getVersion() + ", client: " + Version() + ", pooled connections: " + ConnectionPool.GetConnectionCount()
                + ", open result sets: " + resultSets.Count;
        }

        public string getDataRoot()
        {
            return dataRoot;
        }

        public string getError()
        {
            return api.error(connection);
        }

        public string getVersion()
        {
            return api.get_server_info(connection);
        }

        public string Version()
        {
            return api.get_client_info(connection);
        }

        #endregion

        #region queries

        /// <summary>
        /// Reads errno and error from the current handle, so it must run straight after the failing
        /// call, before another call replaces them.
        /// </summary>
        private MySqlException lastError(string databaseName, string command)
        {
            return new MySqlException(api.errno(connection), databaseName, command, api.error(connection));
        }

        public bool selectDb(string dbName)
        {
            return api.select_db(connection, dbName) == 0;
        }

        private void execute(string command, string databaseName)
        {
            // An empty or null name keeps the connection's current database; a failed select
            // throws with the command attached.
            if (!string.IsNullOrEmpty(databaseName) && !selectDb(databaseName))
                throw lastError(databaseName, command);
            // The length passed is the byte count, so "é" counts as 2, and zero bytes inside the
            // text are sent instead of ending it.
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            if (api.real_query(connection, bytes, (uint)bytes.Length) != 0)
                throw lastError(databaseName, command);
        }

        /// <summary>
        /// read and free the results of the statements that follow the first one
        /// </summary>
        private void skipMoreResults(string databaseName, string command)
        {
            // Every pending result must be consumed before the connection accepts another query,
            // so the results after the first are fetched and discarded.
            while (api.more_results(connection))
            {
                int next = api.next_result(connection);
                // next_result gives a value above 0 when a later statement fails, so a failure
                // there still throws.
                if (next > 0)
                    throw lastError(databaseName, command);
                if (next < 0)
                    break;
                IntPtr resultSet = api.store_result(connection);
                if (resultSet != IntPtr.Zero)
                    api.free_result(resultSet);
            }
        }

        public Query executeQuery(string command, string databaseName)
        {
            execute(command, databaseName);
            IntPtr resultSet = api.store_result(connection);
            // When there is no result set and field_count is 0, the statement returns no rows, as
            // an UPDATE does; otherwise storing failed and that error is thrown.
            if (resultSet == IntPtr.Zero)
            {
                if (api.field_count(connection) != 0)
                    throw lastError(databaseName, command);
                skipMoreResults(databaseName, command);
                // A Query with no result set makes getNextRow return null, so readNextRow returns
                // false at once.
                return new Query(IntPtr.Zero, new MySqlField[0]);
            }
            // Registered before the later results are skipped, so if skipping throws, the set is
            // still freed by freeResultSets.
            resultSets.Add(resultSet);
            skipMoreResults(databaseName, command);

            ArrayList fields = new ArrayList();
            for (IntPtr field = api.fetch_field(resultSet); field != IntPtr.Zero; field = api.fetch_field(resultSet))
            {
                // MYSQL_FIELD starts with: char *name, char *org_name
                fields.Add(new MySqlField(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(field)),
                    Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(field, IntPtr.Size))));
            }
            // The caller owns the result set and frees it with freeResultSet; otherwise it is
            // freed with the others on stopServer or Reconnect.
            return new Query(resultSet, (MySqlField[])fields.ToArray(typeof(MySqlField)));
        }

        public int executeNonQuery(string query, string databaseName)
        {
            execute(query, databaseName);
            IntPtr resultSet = api.store_result(connection);
            if (resultSet != IntPtr.Zero)
                api.free_result(resultSet);
            // Read before skipMoreResults, so the count is that of the first statement; the counts
            // of later statements are dropped.
            int affected = api.affected_rows(connection);
            skipMoreResults(databaseName, query);
            return affected;
        }

        /// <summary>
        /// Gives one count per statement, in order, so "INSERT ...; DELETE ..." gives two. An error
        /// in a later statement throws, and the counts already read are lost.
        /// </summary>
        public int[] executeScript(string script, string databaseName)
        {
            execute(script, databaseName);
            ArrayList affected = new ArrayList();
            while (true)
            {
                IntPtr resultSet = api.store_result(connection);
                if (resultSet != IntPtr.Zero)
                    api.free_result(resultSet);
                affected.Add(api.affected_rows(connection));
                if (!api.more_results(connection))
                    break;
                int next = api.next_result(connection);
                if (next > 0)
                    throw lastError(databaseName, script);
                if (next < 0)
                    break;
            }
            return (int[])affected.ToArray(typeof(int));
        }

        public int ExecuteScalar(string command, string databaseName)
        {
            return ExecuteScalar<int>(command, databaseName);
        }

        /// <summary>
        /// Converts the first column of the first row from its UTF-8 text using the invariant
        /// culture. No row or a NULL gives default(T), which is 0 for int. "3.5" gives 3.5 as a
        /// double but throws FormatException as an int.
        /// </summary>
        public T ExecuteScalar<T>(string sqlCommand, string databaseName) where T : IConvertible
        {
            Query query = executeQuery(sqlCommand, databaseName);
            try
            {
                if (!readNextRow(ref query) || isNull(0, query))
                    return default(T);
                return (T)Convert.ChangeType(readUTF8String(0, query), typeof(T), CultureInfo.InvariantCulture);
            }
            finally
            {
                freeResultSet(query);
            }
        }

        public ulong LastInsertedId()
        {
            return api.insert_id(connection);
        }

        public MySqlField[] getFieldList(string dbName, string tableName)
        {
            // list_fields works on the selected database, so this also changes the database that
            // later statements use.
            if (!selectDb(dbName))
                throw lastError(dbName, tableName);
            IntPtr resultSet = api.list_fields(connection, tableName, null);
            if (resultSet == IntPtr.Zero)
                throw lastError(dbName, tableName);
            ArrayList fields = new ArrayList();
            for (IntPtr field = api.fetch_field(resultSet); field != IntPtr.Zero; field = api.fetch_field(resultSet))
                fields.Add(new MySqlField(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(field)),
                    Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(field, IntPtr.Size))));
            // This result set is never added to resultSets, so it is freed here directly.
            api.free_result(resultSet);
            return (MySqlField[])fields.ToArray(typeof(MySqlField));
        }

        #endregion

        #region transactions

        public bool BeginTransaction()
        {
            // autocommit returns false on success, so this is true when autocommit is now off.
            return !api.autocommit(connection, false);
        }

        public bool Commit()
        {
            // Autocommit is turned back on whether or not the commit succeeded.
            bool failed = api.commit(connection);
            api.autocommit(connection, true);
            return !failed;
        }

        public bool Rollback()
        {
            bool failed = api.rollback(connection);
            api.autocommit(connection, true);
            return !failed;
        }

        #endregion

        #region result sets

        public void freeResultSet(IntPtr resultSet)
        {
            // Unknown or already freed handles are ignored, which keeps free_result from running
            // twice on one set.
            if (resultSet == IntPtr.Zero || !resultSets.Contains(resultSet))
                return;
            resultSets.Remove(resultSet);
            api.free_result(resultSet);
        }

        public void freeResultSet(Query query)
        {
            freeResultSet(query.resultSet);
        }

        public void freeResultSet(IntPtr[] resultSets)
        {
            foreach (IntPtr resultSet in resultSets)
                freeResultSet(resultSet);
        }

        public void freeResultSets()
        {
            // Copies the list to an array first, since freeResultSet removes entries while they
            // are being walked.
            freeResultSet((IntPtr[])resultSets.ToArray(typeof(IntPtr)));
        }

        public unsafe IntPtr[] getNextRow(Query query)
        {
            if (query.resultSet == IntPtr.Zero)
                return null;
            char** row = api.fetch_row(query.resultSet);
            if (row == null)
                return null;
            // Copies the column pointers; they point into the C library's row buffer and stay
            // valid only until the next fetch_row or free_result.
            IntPtr[] values = new IntPtr[query.fieldCount];
            for (int i = 0; i < values.Length; i++)
                values[i] = (IntPtr)row[i];
            return values;
        }

        public bool readNextRow(ref Query query)
        {
            query.actualRow = getNextRow(query);
            return query.actualRow != null;
        }

        public unsafe int[] getColumnLengths(ref Query query)
        {
            // The lengths belong to the row from the last fetch_row. On 64-bit Unix the i-th
            // length is read at byte 8i, elsewhere at byte 4i.
            uint* lengths = api.fetch_lengths(query.resultSet);
            int[] values = new int[query.fieldCount];
            for (int i = 0; i < values.Length; i++)
                values[i] = longIs64Bit ? (int)((ulong*)lengths)[i] : (int)lengths[i];
            return values;
        }

        public int getRecordCount(Query query)
        {
            return (int)api.num_rows(query.resultSet);
        }

        public bool isNull(int fieldIndex, Query query)
        {
            return query.actualRow[fieldIndex] == IntPtr.Zero;
        }

        private byte[] readBytes(int fieldIndex, Query query)
        {
            if (isNull(fieldIndex, query))
                return null;
            // The byte count comes from fetch_lengths, not from a terminator, so binary columns
            // that contain zero bytes are copied whole.
            byte[] bytes = new byte[getColumnLengths(ref query)[fieldIndex]];
            Marshal.Copy(query.actualRow[fieldIndex], bytes, 0, bytes.Length);
            return bytes;
        }

        public string readString(int fieldIndex, Query query)
        {
            // Reads up to the first zero byte. A NULL column gives null, which readInt, readLong
            // and readDouble turn into 0.
            return Marshal.PtrToStringAnsi(query.actualRow[fieldIndex]);
        }

        public string readUTF8String(int fieldIndex, Query query)
        {
            byte[] bytes = readBytes(fieldIndex, query);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public int readInt(int fieldIndex, Query query)
        {
            return Convert.ToInt32(readString(fieldIndex, query), CultureInfo.InvariantCulture);
        }

        public long readLong(int fieldIndex, Query query)
        {
            return Convert.ToInt64(readString(fieldIndex, query), CultureInfo.InvariantCulture);
        }

        public double readDouble(int fieldIndex, Query query)
        {
            return Convert.ToDouble(readString(fieldIndex, query), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// polygon stored as a blob of 32-bit integers (x1, y1, x2, y2, ...)
        /// </summary>
        public int[] readSimplePolygon(int fieldIndex, Query query)
        {
            byte[] bytes = readBytes(fieldIndex, query);
            if (bytes == null)
                return null;
            // Trailing bytes short of four are dropped, so 18 bytes give 4 integers, copied in the
            // machine's byte order.
            int[] polygon = new int[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, polygon, 0, polygon.Length * 4);
            return polygon;
        }

        #endregion

        #region escaping

        private byte[] escape(IntPtr data, long length)
        {
            // In the worst case each byte escapes to two, plus a terminating zero, so 10 bytes
            // need 21.
            IntPtr to = Marshal.AllocHGlobal((IntPtr)(2 * length + 1));
            try
            {
                uint escapedLength = api.real_escape_string(connection, to, data, (uint)length);
                byte[] escaped = new byte[escapedLength];
                Marshal.Copy(to, escaped, 0, escaped.Length);
                return escaped;
            }
            finally
            {
                Marshal.FreeHGlobal(to);
            }
        }

        public string getEscapeString(IntPtr data, long length)
        {
            return Encoding.UTF8.GetString(escape(data, length));
        }

        public string getEscapeString(string data)
        {
            return getEscapeString(data, Encoding.UTF8);
        }

        public unsafe string getEscapeString(string data, Encoding encoding)
        {
            if (data == null)
                return null;
            // The appended zero keeps the array non-empty, so fixed gives a real pointer even for
            // "", and it is left out of the length passed on. The array stays pinned for the
            // native call.
            byte[] bytes = encoding.GetBytes(data + "\0");
            fixed (byte* from = bytes)
                return encoding.GetString(escape((IntPtr)from, bytes.Length - 1));
        }

        #endregion
    }
}
