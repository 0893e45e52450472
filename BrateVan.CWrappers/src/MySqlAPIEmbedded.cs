using System;
using System.Runtime.InteropServices;
using System.Security;

namespace BrateVan.CWrappers
{
    /// <summary>
    /// this is a wrapper class that is a port of the mysqlAPI wrapper to MySql server 5.1
    /// consult the help libraries associated with MySql for further information about this class
    ///
    /// dependancies include the libmysqld.dll found with the MySql installation and the optional mySql ini
    /// file that controls login and connection parameters.
    /// </summary>
    /// <remarks>
    /// Track all MySQL updates on this site: http://dev.mysql.com/downloads/gui-tools/5.0.html
    /// </remarks>
    public class MySqlAPIEmbedded : MySqlAPI
    {
        /// <summary>
        /// Byte counts handed to the server as option strings: 104857600 is 100 MiB, 1048576 is 1
        /// MiB, 41943040 is 40 MiB, and 20971520 is 20 MiB.
        /// </summary>
        private static String DEFAULT_KEY_BUFFER_SIZE = "104857600";
        private static String DEFAULT_JOIN_BUFFER_SIZE = "1048576";
        private static String DEFAULT_RND_READ_BUFFER_SIZE = "1048576";
        private static String DEFAULT_MYISAM_SORT_BUFFER_SIZE = "41943040";
        private static String DEFAULT_SORT_BUFFER_SIZE = "1048576";
        private static String DEFAULT_QUERY_CACHE_SIZE = "20971520";
        /// <summary>
        /// Process-wide lock, so only one thread at a time runs server startup.
        /// </summary>
        private static System.Threading.Mutex mutex = new System.Threading.Mutex();
        /// <summary>
        /// The constructor reads this without the mutex. Initialize checks it again under the
        /// mutex, so only the first caller starts the server.
        /// </summary>
        private static bool initialized = false;
        
        /// <summary>
        /// Starts the embedded server in-process; argv and groups are marshalled as arrays of ANSI
        /// C strings.
        /// </summary>
        [DllImport("libmysqld.dll", ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity()]
        private static extern int
        mysql_server_init(int argc,
                          [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv,
                          [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] groups);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi), SuppressUnmanagedCodeSecurity ()]
		private static extern int
		mysql_library_init(int argc,            
			[In, MarshalAs (UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] string[] argv,             
			[In, MarshalAs (UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] string[] groups);

		[DllImport ("libmysqld.dll", ExactSpelling=true), SuppressUnmanagedCodeSecurity ()]
		private static extern void
		mysql_library_end ();

		[DllImport ("libmysqld.dll", ExactSpelling=true), SuppressUnmanagedCodeSecurity ()]
		private static extern void
		mysql_server_end ();

        [DllImport("libmysqld.dll", ExactSpelling = true), SuppressUnmanagedCodeSecurity()]
        private static extern IntPtr
        mysql_init(IntPtr connectionHandle);

        /// <summary>
        /// A null string argument is marshalled as a NULL pointer.
        /// </summary>
        [DllImport("libmysqld.dll", ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity()]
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

        [DllImport("libmysqld.dll", ExactSpelling = true), SuppressUnmanagedCodeSecurity()]
		private static extern void
		mysql_close(IntPtr connectionHandle);

        [DllImport("libmysqld.dll", ExactSpelling = true)]
		private static extern uint
		mysql_errno(IntPtr connectionHandle);

        [DllImport("libmysqld.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern IntPtr
		mysql_error(IntPtr connectionHandle);

        [DllImport("libmysqld.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern void
        mysql_free_result(IntPtr resultSet);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_thread_safe();

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern void
		my_init();

		/// <summary>
		/// The query travels as raw bytes with an explicit length, so it may contain zero bytes
		/// that would otherwise end a C string.
		/// </summary>
		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_real_query(IntPtr connectionHandle, [In] byte[] query, UIntPtr length);

        /*
         * Get the first set of results
         */
		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_store_result(IntPtr connectionHandle);

        [DllImport("libmysqld.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern int
        mysql_next_result(IntPtr connectionHandle);


		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_use_result(IntPtr connectionHandle);

		/*
         * Use this to retrieve a row from any set of results
         */
		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private unsafe static extern char**
		mysql_fetch_row(IntPtr resultSet);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_affected_rows(IntPtr connectionHandle);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_field_count(IntPtr connectionHandle);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_fetch_field(IntPtr resultSet);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_get_server_version(IntPtr connectionHandle);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private unsafe static extern uint*
		mysql_fetch_lengths(IntPtr resultSet);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_real_escape_string(IntPtr connectionHandle, IntPtr to, IntPtr from, UIntPtr length);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern uint
		mysql_num_rows(IntPtr resultSet);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_list_fields(IntPtr connectionHandle, [In] string table, [In] string wild);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		public static extern int
		mysql_select_db(IntPtr connectionHandle, [In] string dbName);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_list_tables(IntPtr connectionHandle, [In] string wild);

		/// <summary>
		/// EntryPoint binds this managed name to the my_thread_init export; the two names differ.
		/// </summary>
		[DllImport ("libmysqld.dll", EntryPoint="my_thread_init", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern bool     	// the return is a my_bool typedef
		mysql_thread_init();

		/// <summary>
		/// Bound to the my_thread_end export; thread_end calls it.
		/// </summary>
		[DllImport ("libmysqld.dll", EntryPoint="my_thread_end", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern void
		mysql_thread_end();

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_get_client_info();

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern IntPtr
		mysql_get_server_info(IntPtr connectionHandle);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern int
		mysql_ping(IntPtr connectionHandle);

		/// <summary>
		/// I1 reads the one-byte my_bool result; default bool marshalling would read four bytes.
		/// </summary>
		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_more_results (IntPtr connectionHandle);	

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		private static extern ulong
		mysql_insert_id(IntPtr connectionHandle);

		/// <summary>
		/// Same one-byte return marshalling as mysql_more_results.
		/// </summary>
		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_autocommit(IntPtr connectionHandle, bool mode);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool 
		mysql_commit(IntPtr connectionHandle);

		[DllImport ("libmysqld.dll", ExactSpelling=true, CharSet=CharSet.Ansi)] 
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool
		mysql_rollback(IntPtr connectionHandle);

        /// <summary>
        /// Starts the embedded server once per process. dataRoot serves as the data directory and
        /// message directory, and holds the temp directory.
        /// </summary>
        private static void Initialize(string dataRoot)
        {
            // The finally below releases the mutex even on the early return or when startup
            // throws.
            mutex.WaitOne();
            try
            {
                if(initialized == true)
                    return;

                // Sizes come from the constants above, and the character set and collation from
                // MySqlWrapperUniversal. ft_min_word_len=2 lets full-text indexes keep two-letter
                // words. Temporary files go under dataRoot, so a root of C:\data gives
                // C:\data\temp.
                string[] varArgv =  { "this_program",		            // this string is not used
									  "--slow-query-log",
                                      "--datadir="+dataRoot,
                                      "--character-set-server="+MySqlWrapperUniversal.DEFAULT_CHARSET,
                                      "--collation-server="+MySqlWrapperUniversal.DEFAULT_COLLATION,
                                      "--lc-messages-dir="+dataRoot,
                                      "--ft_min_word_len=2",
                                      "--ft_stopword_file=",        // disable stop word file
                                      "--open_files_limit=10000",
                                      "--tmpdir="+System.IO.Path.Combine(dataRoot, "temp"),
									  "--key_buffer_size="+DEFAULT_KEY_BUFFER_SIZE,
									  "--join_buffer_size="+DEFAULT_JOIN_BUFFER_SIZE,
									  "--read_rnd_buffer_size="+DEFAULT_RND_READ_BUFFER_SIZE,
									  "--myisam_sort_buffer_size="+DEFAULT_MYISAM_SORT_BUFFER_SIZE,
									  "--sort_buffer_size="+DEFAULT_SORT_BUFFER_SIZE,
									  "--concurrent_insert=0",		// used since locking may be a problem
									  "--query_cache_type=0",
                                    };

                // Option-file groups whose settings the server reads; the trailing null ends the
                // list for the C API.
                string[] varGroups = { "embedded",
									   "server",
									   "this_program_SERVER",
									   null,
                                   };

                // A return of zero means the server started.
                int value = mysql_server_init(varArgv.Length, varArgv, varGroups);

                if(value != 0)
                    throw new Exception("Cannot start embedded MySql server\r\n");

                // Set only after a successful start, so a failed start lets the next constructor
                // try again.
                initialized = true;
                // Registered once, after a successful start, so mysql_server_end runs at process
                // exit only for a server that was started.
                AppDomain.CurrentDomain.ProcessExit += delegate { mysql_server_end(); };
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// dataRoot matters only for the instance that starts the server. Later instances share
        /// that server and ignore their argument.
        /// </summary>
        public MySqlAPIEmbedded(string dataRoot)
        {
            if (initialized == false)
            {
                Initialize(dataRoot);
            }
        }

        #region Methods

        /*
         * Retrieve the error number from the error encounted during a mysql_method
         */
        public override uint errno(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_errno(connectionHandle);
        }

        /*
         * Retrieve the error message from the error encountered 
         * during a MySQL API method
         */
        public override string error(IntPtr connectionHandle)
        {
            // The message is copied into a managed string; the native buffer is not freed here.
            return Marshal.PtrToStringAnsi(MySqlAPIEmbedded.mysql_error(connectionHandle));
        }

        /*
         * Deallocates the parameter resultSet handle and the set of results returned from
         * a MySQL API stateful query, examples include
         * - mysql_store_result(),
         * - mysql_use_result(),
         */
        public override void free_result(IntPtr resultSet)
        {
            MySqlAPIEmbedded.mysql_free_result(resultSet);
        }

        /*
         * Retrieve the version from the MySQL server as an unsigned int
         */
        public override uint get_server_version(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_get_server_version(connectionHandle);
        }

        /*
         * Configures the parameter connectionHandle's default database to the parameter dbName
         */
        public override int select_db(IntPtr connectionHandle, string dbName)
        {
            return MySqlAPIEmbedded.mysql_select_db(connectionHandle, dbName);
        }

        /*
         * Retrieves a handle to the set of column names, the fields table parameter from the
         * MySQL database, the wild parameter is a wildcard query parameter passed to the server
         * when processing this request from a particular table
         */
        public override IntPtr list_fields(IntPtr connectionHandle, String table, string wild)
        {
            return MySqlAPIEmbedded.mysql_list_fields(connectionHandle, table, wild);
        }

        /*
         * Retrieve the number of columns in a resultSet
         * (must be ran before calls to fetch_field)
         */
        public override uint field_count(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_field_count(connectionHandle);
        }

        /*
         * Retrieves an string of the type of column
         * (MYSQL_FIELD)the pointer to the type*
         */
        public override IntPtr fetch_field(IntPtr resultSet)
        {
            return MySqlAPIEmbedded.mysql_fetch_field(resultSet);
        }

        /*
         * Executes an SQL query specified as a byte array 
         * containing a counted string.
         */
        public override int real_query(IntPtr connectionHandle, byte[] query, uint length)
        {
            // length counts bytes of query, not characters, and is widened to UIntPtr for the
            // native call.
            return MySqlAPIEmbedded.mysql_real_query(connectionHandle, query, (UIntPtr)length);
        }

        /*
         * Retrieves a complete resultSet to a client 
         * from the first resultSet in a query
         */
        public override IntPtr store_result(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_store_result(connectionHandle);
        }

        /*
         * Returns the number of rows changed
         * during an update query
         */
        public override int affected_rows(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_affected_rows(connectionHandle);
        }

        /*
         * After processing the first set of results, this function allows the client to
         * move to the next set of results pending for processing in a multiple statement query
         * (created by real_query())
         */
        public override int next_result(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_next_result(connectionHandle);
        }

        /*
         * Obtain the next row from a set, returns NULL if no more rows remain
         * in the current resultset in a query, invoke more_results() to see if
         * there are more resultsets
         * (per thread mechanism for results retrievals)
         */
        public override unsafe char** fetch_row(IntPtr resultSet)
        {
            return MySqlAPIEmbedded.mysql_fetch_row(resultSet);
        }

        /*
         * Used immediately after a mysql_fetch_row and before another fetch_row is called, it 
         * retrieves the num_columns lengths for the last row fetched from a resultSet
         */
        public override unsafe uint* fetch_lengths(IntPtr resultSet)
        {
            return MySqlAPIEmbedded.mysql_fetch_lengths(resultSet);
        }

        /*
         * Used to identify the number of rows in a resultSet, note the differing criteria
         * for SELECT, INSERT and UPDATE queries
         */
        public override uint num_rows(IntPtr resultSet)
        {
            return MySqlAPIEmbedded.mysql_num_rows(resultSet);
        }

        /*
         * Escapes problematic characters in a SQL query for a specified character set
         * as specified by the parameter connectionHandle (to avoid SQL injections, or
         * workaround naming problems when populating the database with user entered names)
         */
        public override uint real_escape_string(IntPtr connectionHandle, IntPtr to, IntPtr from, uint length)
        {
            // to and from are raw native buffers. The C API expects to to hold at least length*2+1
            // bytes, so a 10-byte input needs 21.
            return MySqlAPIEmbedded.mysql_real_escape_string(connectionHandle, to, from, (UIntPtr)length);
        }

        /*
         * Closes a per thread connection defined by the parameter connectionHandle
         */
        public override void close(IntPtr connectionHandle)
        {
            MySqlAPIEmbedded.mysql_close(connectionHandle);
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
            // iFlags is widened to UIntPtr for the native call.
            return MySqlAPIEmbedded.mysql_real_connect(connectionHandle, strHost, strUser, strPassword, strDatabaseName, iPort, strSocketName, (UIntPtr)iFlags);
        }

        /*
         * Initializes a per instance MySQL connection handle before real_connect is invoked
         *
         * Set mySqlConnectionHandle to 0 if you wish to initialize a connection handle if there is no
         * previous connection to initialize
         */
        public override IntPtr init(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_init(connectionHandle);
        }

        /*
         * Ends a thread of execution if the thread did not actually begin due to initialization errors
         */
        public override void thread_end()
        {
            // Calls my_thread_end through the EntryPoint binding above.
            MySqlAPIEmbedded.mysql_thread_end();
        }

        /*
         * Retrieve the version of the client
         * In its current incarnation, the MySQL DLL for client is used to configure all
         * other client handles
         */
        public override String get_client_info(IntPtr connectionHandle)
        {
            // connectionHandle is not used; the client version is the same for every connection.
            return Marshal.PtrToStringAnsi(MySqlAPIEmbedded.mysql_get_client_info());
        }

        /*
         * Retrieve the version of the server as a String
         */
        public override String get_server_info(IntPtr connectionHandle)
        {
            return Marshal.PtrToStringAnsi(MySqlAPIEmbedded.mysql_get_server_info(connectionHandle));
        }

        /*
         * Allows software to deteremine whether data is being by a client handle, if not
         * it is best to issue a reconnect through real_connect
         */
        public override int ping(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_ping(connectionHandle);
        }

        /*
         * After execution of multi-statement data queries, this method allows an application
         * to determine if any results are pending from the last line of code executed
         */
        public override bool more_results(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_more_results(connectionHandle);
        }

        /*
         * Upon auto-incremented column insertion, this method allows the application to determine
         * the resulting AUTOINCREMENT/IDENTITY column value, returns 0 if last query was
         * not an INSERT or UPDATE on a table with an AUTOINCREMENT column
         */
        public override ulong insert_id(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_insert_id(connectionHandle);
        }

        /*
         * Available in MySQL and later, it allows turning off autocommit using a table type that
         * supports transactions
         */
        public override bool autocommit(IntPtr connectionHandle, bool mode)
        {
            return MySqlAPIEmbedded.mysql_autocommit(connectionHandle, mode);
        }

        /*
         * Commits the current transaction, yields false on error
         */
        public override bool commit(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_commit(connectionHandle);
        }

        /*
         * Rolls back the current transaction, yields false on failure
         */
        public override bool rollback(IntPtr connectionHandle)
        {
            return MySqlAPIEmbedded.mysql_rollback(connectionHandle);
        }

        #endregion
    }
}
