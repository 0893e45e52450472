/*
 * Declares the contract for MySQL access: server and connection control, queries that return Query
 * or IntPtr result sets, row-by-row reads of typed fields by index, string escaping, scalar
 * queries and transactions. Result sets are released through the freeResultSet overloads or
 * freeResultSets, and the interface also extends IDisposable. readNextRow and getColumnLengths
 * take the Query by ref, so an implementation can update the caller's Query value as it moves
 * through the rows.
 */
using System;
using System.Text;
using BrateVan.Structs;

namespace BrateVan.CWrappers
{
    public interface MySqlWrapper : IDisposable
    {
        string getError();

        string getDataRoot();

        void freeResultSet(IntPtr resultSet);
        void freeResultSet(Query query);
        void freeResultSet(IntPtr[] resultSets);
        void freeResultSets();

        string getVersion();

        Structs.MySqlField[] getFieldList(string dbName, string tableName);

        bool selectDb(string dbName);
        Query executeQuery(string command, string databaseName);
        int executeNonQuery(string query, string databaseName);
        int[] executeScript(string script, string databaseName);

        IntPtr[] getNextRow(Query query);
        bool readNextRow(ref Query query);
        int[] getColumnLengths(ref Query query);

        int getRecordCount(Query query);

        int readInt(int fieldIndex, Query query);
        long readLong(int fieldIndex, Query query);
        double readDouble(int fieldIndex, Query query);
        string readString(int fieldIndex, Query query);
        string readUTF8String(int fieldIndex, Query query);
        int[] readSimplePolygon(int fieldIndex, Query query);

        bool isNull(int fieldIndex, Query query);

        string getEscapeString(IntPtr data, long length);
        string getEscapeString(string data);
        string getEscapeString(string data, Encoding encoding);

        void End();
        void startServer();
        void stopServer();
        string Version();
        void FreeConnections();
        void Reconnect();
        string GetConnectionsInfo();

        int ExecuteScalar(string command, string databaseName);
        T ExecuteScalar<T>(string sqlCommand, string databaseName) where T : IConvertible;
        ulong LastInsertedId();

        bool BeginTransaction();
        bool Commit();
        bool Rollback();
    }
}
