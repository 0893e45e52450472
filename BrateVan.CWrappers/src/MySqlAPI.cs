/*
 * Lists the MySQL C API calls the wrapper needs as abstract methods on raw handles, so
 * MySqlWrapperUniversal holds one instance and drives a server or the embedded server with the
 * same code. Results follow the C API: the int calls give 0 on success, and the wrapper treats a
 * true result from autocommit, commit and rollback as failure.
 */
using System;

namespace BrateVan.CWrappers
{
    /// <summary>
    /// MySQL C API as one set of calls, implemented by the client library (MySqlAPIServer)
    /// and by the embedded server (MySqlAPIEmbedded)
    /// </summary>
    public abstract class MySqlAPI
    {
        public abstract uint errno(IntPtr connectionHandle);
        public abstract string error(IntPtr connectionHandle);
        public abstract void free_result(IntPtr resultSet);
        public abstract uint get_server_version(IntPtr connectionHandle);
        public abstract int select_db(IntPtr connectionHandle, string dbName);
        public abstract IntPtr list_fields(IntPtr connectionHandle, string table, string wild);
        public abstract uint field_count(IntPtr connectionHandle);
        public abstract IntPtr fetch_field(IntPtr resultSet);
        public abstract int real_query(IntPtr connectionHandle, byte[] query, uint length);
        public abstract IntPtr store_result(IntPtr connectionHandle);
        public abstract int affected_rows(IntPtr connectionHandle);
        /// <summary>
        /// 0 means another result is ready, -1 means no more results and above 0 means an error;
        /// skipMoreResults and executeScript rely on this.
        /// </summary>
        public abstract int next_result(IntPtr connectionHandle);
        /// <summary>
        /// Gives a null pointer when no row is left; the row's pointers are valid only until the
        /// next fetch or free.
        /// </summary>
        public abstract unsafe char** fetch_row(IntPtr resultSet);
        /// <summary>
        /// Typed as uint*, but on 64-bit Unix each length is 64-bit; getColumnLengths reads it
        /// accordingly.
        /// </summary>
        public abstract unsafe uint* fetch_lengths(IntPtr resultSet);
        public abstract uint num_rows(IntPtr resultSet);
        public abstract uint real_escape_string(IntPtr connectionHandle, IntPtr to, IntPtr from, uint length);
        public abstract void close(IntPtr connectionHandle);
        public abstract IntPtr real_connect(IntPtr connectionHandle, string strHost, string strUser, string strPassword, string strDatabaseName, uint iPort, string strSocketName, uint iFlags);
        public abstract IntPtr init(IntPtr connectionHandle);
        public abstract void thread_end();
        public abstract string get_client_info(IntPtr connectionHandle);
        public abstract string get_server_info(IntPtr connectionHandle);
        public abstract int ping(IntPtr connectionHandle);
        public abstract bool more_results(IntPtr connectionHandle);
        public abstract ulong insert_id(IntPtr connectionHandle);
        public abstract bool autocommit(IntPtr connectionHandle, bool mode);
        public abstract bool commit(IntPtr connectionHandle);
        public abstract bool rollback(IntPtr connectionHandle);
    }
}
