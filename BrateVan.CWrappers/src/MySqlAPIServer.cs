using System;
using System.Runtime.InteropServices;
using System.Security;

namespace BrateVan.CWrappers
{
    /// <summary>
    /// this is a wrapper class that is a port of the mysqlAPI wrapper to MySql server 5.1
    /// consult the help libraries associated with MySql for further information about this class
    ///
    /// dependancies include the libmysql.dll found with the MySql installation and the optional mySql ini
    /// file that controls login and connection parameters.
    /// </summary>
    /// <remarks>
    /// Track all MySQL updates on this site: http://dev.mysql.com/downloads/gui-tools/5.0.html
    /// </remarks>
    class MySqlAPIServer : MySqlAPI
    {	
		/// <summary>
		/// Every import binds to libmysql.dll by exact name, so no A/W-suffixed variant is
		/// searched. SuppressUnmanagedCodeSecurity skips the permission stack walk on each call.
		/// argv and groups are marshalled as arrays of ANSI C strings.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi), SuppressUnmanagedCodeSecurity ()]
		private static extern int 
	    mysql_server_init (int argc,            
                      [In, MarshalAs (UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] string[] argv,             
                      [In, MarshalAs (UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] string[] groups);

        [DllImport ("libmysql.dll", ExactSpelling=true), SuppressUnmanagedCodeSecurity ()]
        private static extern void
        mysql_server_end ();

		[DllImport ("libmysql.dll", ExactSpelling=true), SuppressUnmanagedCodeSecurity ()]
		private static extern IntPtr
		mysql_init (IntPtr connectionHandle);

		/// <summary>
		/// Returns a null pointer when the connection fails; errno and error then describe the
		/// cause. A null C# string arrives as a NULL pointer, which the C API treats as its
		/// default.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi), SuppressUnmanagedCodeSecurity ()] 
		private static extern IntPtr 
		mysql_real_connect(
            IntPtr connectionHandle,
            [In] string strHost, 
            [In] string strUser, 
            [In] string strPassword, 
            [In] string strDatabaseName,
            uint iPort,
            [In] string strSocketName,
            UIntPtr iFlags);

		[DllImport ("libmysql.dll", ExactSpelling=true), SuppressUnmanagedCodeSecurity ()]
		private static extern void
		mysql_close(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true)] 
		private static extern uint
		mysql_errno(IntPtr connectionHandle);

		/// <summary>
		/// Returned as IntPtr rather than string because the text lives in the connection handle. A
		/// string return would make the marshaller free native memory it does not own.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_error(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern void
		mysql_free_result(IntPtr resultSet);

		/// <summary>
		/// The query is sent as raw bytes with an explicit length, so it needs no NUL terminator
		/// and may use any encoding.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_real_query(IntPtr connectionHandle, [In] byte[] query, UIntPtr length);

        /*
         * Get the first set of results
         */
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_store_result(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_use_result(IntPtr connectionHandle);

		/*
         * Use this to retrieve a row from any set of results
         */
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private unsafe static extern char**
		mysql_fetch_row(IntPtr resultSet);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_affected_rows(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_field_count(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_fetch_field(IntPtr resultSet);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_get_server_version(IntPtr connectionHandle);

		/// <summary>
		/// The C array holds unsigned long entries, one per column. Those are 8 bytes on 64-bit
		/// Unix, so callers must reinterpret the uint* there (MySqlWrapperUniversal.longIs64Bit).
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private unsafe static extern uint*
		mysql_fetch_lengths(IntPtr resultSet);

		/// <summary>
		/// The buffer at to must hold at least 2 * length + 1 bytes. The result is the escaped
		/// length without the terminating NUL.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_real_escape_string(IntPtr connectionHandle, IntPtr to, IntPtr from, UIntPtr length);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_num_rows(IntPtr resultSet);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_list_fields(IntPtr connectionHandle, [In] string table, [In] string wild);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int     
		mysql_select_db(IntPtr connectionHandle, [In] string dbName);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_list_tables(IntPtr connectionHandle, [In] string wild);

		/// <summary>
		/// Returns 0 when another result is ready, -1 when there are no more, and a positive value
		/// on error.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_next_result(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern void
		mysql_thread_end();

		/// <summary>
		/// Takes no connection handle, so get_client_info ignores its argument.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_get_client_info();

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_get_server_info(IntPtr connectionHandle);

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_ping(IntPtr connectionHandle);

		/// <summary>
		/// C my_bool is a single byte, while the default bool marshalling reads a 4-byte BOOL.
		/// Without I1 the upper three bytes would be read as well.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_more_results (IntPtr connectionHandle);	

		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern ulong
		mysql_insert_id(IntPtr connectionHandle);

		/// <summary>
		/// mysql_autocommit, mysql_commit and mysql_rollback return zero on success, so true here
		/// means the call failed.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_autocommit(IntPtr connectionHandle, bool mode);

		/// <summary>
		/// Returns true when the commit failed; MySqlWrapperUniversal.Commit negates it.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_commit(IntPtr connectionHandle);

		/// <summary>
		/// Returns true when the rollback failed; MySqlWrapperUniversal.Rollback negates it.
		/// </summary>
		[DllImport ("libmysql.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool
		mysql_rollback(IntPtr connectionHandle);

		#region Methods

		/*
         * Retrieve the error number from the error encounted during a mysql_method
         */
        public override uint errno(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_errno(connectionHandle);
        }

        /*
         * Retrieve the error message from the error encountered 
         * during a MySQL API method
         */
        public override string error(IntPtr connectionHandle)
        {
            // PtrToStringAnsi yields null for a zero pointer.
            return Marshal.PtrToStringAnsi(MySqlAPIServer.mysql_error(connectionHandle));
        }

        /*
         * Deallocates the parameter resultSet handle and the set of results returned from
         * a MySQL API stateful query, examples include
         * - mysql_store_result(),
         * - mysql_use_result(),
         */
        public override void free_result( IntPtr resultSet )
        {
            // After this call, row and length pointers obtained from the result set are no longer
            // valid.
            MySqlAPIServer.mysql_free_result(resultSet);
        }

        /*
         * Retrieve the version from the MySQL server as an unsigned int
         */
        public override uint get_server_version(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_get_server_version(connectionHandle);
        }

        /*
         * Configures the parameter connectionHandle's default database to the parameter dbName
         */
        public override int select_db(IntPtr connectionHandle, string dbName)
        {
            return MySqlAPIServer.mysql_select_db(connectionHandle, dbName);
        }

        /*
         * Retrieves a handle to the set of column names, the fields table parameter from the
         * MySQL database, the wild parameter is a wildcard query parameter passed to the server
         * when processing this request from a particular table
         */
        public override IntPtr list_fields(IntPtr connectionHandle, String table, string wild)
        {
            return MySqlAPIServer.mysql_list_fields(connectionHandle, table, wild);
        }

        /*
         * Retrieve the number of columns in a resultSet
         * (must be ran before calls to fetch_field)
         */
        public override uint field_count(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_field_count(connectionHandle);
        }

        /*
         * Retrieves an string of the type of column
         * (MYSQL_FIELD)the pointer to the type*
         */
        public override IntPtr fetch_field(IntPtr resultSet)
        {
            return MySqlAPIServer.mysql_fetch_field(resultSet);
        }

        /*
         * Executes an SQL query specified as a byte array 
         * containing a counted string.
         */
        public override int real_query(IntPtr connectionHandle, byte[] query, uint length)
        {
            // The uint length is widened to the native word size expected by the import.
            return MySqlAPIServer.mysql_real_query(connectionHandle, query, (UIntPtr)length);
        }

        /*
         * Retrieves a complete resultSet to a client 
         * from the first resultSet in a query
         */
        public override IntPtr store_result(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_store_result(connectionHandle);
        }

        /*
         * Returns the number of rows changed
         * during an update query
         */
        public override int affected_rows(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_affected_rows(connectionHandle);
        }

        /*
         * After processing the first set of results, this function allows the client to
         * move to the next set of results pending for processing in a multiple statement query
         * (created by real_query())
         */
        public override int next_result(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_next_result(connectionHandle);
        }

        /*
         * Obtain the next row from a set, returns NULL if no more rows remain
         * in the current resultset in a query, invoke more_results() to see if
         * there are more resultsets
         * (per thread mechanism for results retrievals)
         */
        public override unsafe char** fetch_row(IntPtr resultSet)
        {
            return MySqlAPIServer.mysql_fetch_row(resultSet);
        }

        /*
         * Used immediately after a mysql_fetch_row and before another fetch_row is called, it 
         * retrieves the num_columns lengths for the last row fetched from a resultSet
         */
        public override unsafe uint* fetch_lengths(IntPtr resultSet)
        {
            return MySqlAPIServer.mysql_fetch_lengths(resultSet);
        }

        /*
         * Used to identify the number of rows in a resultSet, note the differing criteria
         * for SELECT, INSERT and UPDATE queries
         */
        public override uint num_rows(IntPtr resultSet)
        {
            return MySqlAPIServer.mysql_num_rows(resultSet);
        }

        /*
         * Escapes problematic characters in a SQL query for a specified character set
         * as specified by the parameter connectionHandle (to avoid SQL injections, or
         * workaround naming problems when populating the database with user entered names)
         */
        public override uint real_escape_string(IntPtr connectionHandle, IntPtr to, IntPtr from, uint length)
        {
            return MySqlAPIServer.mysql_real_escape_string(connectionHandle, to, from, (UIntPtr)length);
        }

        /*
         * Closes a per thread connection defined by the parameter connectionHandle
         */
        public override void close(IntPtr connectionHandle)
        {
            // Frees the handle allocated by init, after which it must not be used again.
            MySqlAPIServer.mysql_close(connectionHandle);
        }

        /*
         * Connects using the connectionHandle parameter to a MySQL server at the host parameter
         * at specified port (default port -1), using the username, password and database parameters
         * to connect using the iFlags (connectivity options) parameter and the socket_name parameter
         * (named pipes)
         */
        public override IntPtr real_connect(IntPtr connectionHandle,
                                                    String strHost, String strUser, String strPassword, String strDatabaseName,
                                                    uint iPort, String strSocketName, uint iFlags)
        {
            return MySqlAPIServer.mysql_real_connect(connectionHandle, strHost, strUser, strPassword, strDatabaseName, iPort, strSocketName, (UIntPtr)iFlags);
        }

        /*
         * Initializes a per instance MySQL connection handle before real_connect is invoked
         *
         * Set mySqlConnectionHandle to 0 if you wish to initialize a connection handle if there is no
         * previous connection to initialize
         */
        public override IntPtr init(IntPtr connectionHandle)
        {
            // Passing IntPtr.Zero makes the library allocate a new handle. A zero result means it
            // could not be allocated.
            return MySqlAPIServer.mysql_init(connectionHandle);
        }

        /*
         * Ends a thread of execution if the thread did not actually begin due to initialization errors
         */
        public override void thread_end()
        {
            MySqlAPIServer.mysql_thread_end();
        }

        /*
         * Retrieve the version of the client
         * In its current incarnation, the MySQL DLL for client is used to configure all
         * other client handles
         */
        public override String get_client_info(IntPtr connectionHandle)
        {
            // Only the library version is reported; connectionHandle has no effect.
            return Marshal.PtrToStringAnsi(MySqlAPIServer.mysql_get_client_info());
        }

        /*
         * Retrieve the version of the server as a String
         */
        public override String get_server_info(IntPtr connectionHandle)
        {
            return Marshal.PtrToStringAnsi(MySqlAPIServer.mysql_get_server_info(connectionHandle));
        }
        
        /*
         * Allows software to deteremine whether data is being by a client handle, if not
         * it is best to issue a reconnect through real_connect
         */
        public override int ping(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_ping(connectionHandle);
        }

        /*
         * After execution of multi-statement data queries, this method allows an application
         * to determine if any results are pending from the last line of code executed
         */
        public override bool more_results(IntPtr connectionHandle)
        {
            // Every pending result must be consumed before the connection accepts another command.
            return MySqlAPIServer.mysql_more_results(connectionHandle);            
        }

        /*
         * Upon auto-incremented column insertion, this method allows the application to determine
         * the resulting AUTOINCREMENT/IDENTITY column value, returns 0 if last query was
         * not an INSERT or UPDATE on a table with an AUTOINCREMENT column
         */
        public override ulong insert_id(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_insert_id(connectionHandle);
        }

        /*
         * Available in MySQL and later, it allows turning off autocommit using a table type that
         * supports transactions
         */
        public override bool autocommit(IntPtr connectionHandle, bool mode)
        {
            return MySqlAPIServer.mysql_autocommit(connectionHandle, mode);
        }

        /*
         * Commits the current transaction, yields false on error
         */
        public override bool commit(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_commit(connectionHandle);
        }

        /*
         * Rolls back the current transaction, yields false on failure
         */
        public override bool rollback(IntPtr connectionHandle)
        {
            return MySqlAPIServer.mysql_rollback(connectionHandle);
        }

        #endregion
    }
}
