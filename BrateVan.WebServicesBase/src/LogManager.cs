/*
 * Buffers records of finished web method calls in memory, writes them in batches to a per-month
 * MySQL table, and counts one user's calls from such a table. Log's 8-argument writeInfo adds each
 * record through addRequest. Nothing reaches the database until a caller invokes flushRequests.
 * That method creates the month's table in the _bratevan database when missing, inserts the
 * buffered records and then empties the buffer whether the inserts worked or not. One static mutex
 * guards the buffer, so adding, flushing and counting never overlap within the process.
 */
using System;
using System.Collections;
using System.Web;
using System.Xml.Serialization;
using BrateVan.Structs;
using BrateVan.Utils;
using BrateVan.DataManager;
using BrateVan.DataAccess;
using BrateVan.CWrappers;
using System.Threading;

namespace BrateVan.WebServicesBase
{
    /// <summary>
    /// One buffered call record. Its fields follow the log table's columns after id, and
    /// getSelectQuery reads them back in that same order.
    /// </summary>
    public struct LogRequest
    {
        public string userName;
        public string ip;
        public string methodName;
        public int resultCode;
        public string errorDescription;
        public int timeTaken;
        public DateTime time;
        public NameValue[] parameters;
        public string atlasName;

        public LogRequest(string userName, string ip, string methodName, int resultCode,  string errorDescription, int timeTaken, DateTime time, NameValue[] parameters, string atlasName)
        {
            this.userName = userName;
            this.ip = ip;
            this.methodName = methodName;
            this.resultCode = resultCode;
            this.errorDescription = errorDescription;
            this.timeTaken = timeTaken;
            this.time = time;
            this.parameters = parameters;
            this.atlasName = atlasName;
        }

        /// <summary>
        /// Returns a SELECT of all log columns from databaseName.tableName, with both names
        /// concatenated as given.
        /// </summary>
        public static string getSelectQuery(string databaseName, string tableName)
        {
            return "SELECT id, user_name, ip, method_name, result_code, error_description, time_taken, time, parameters, atlas_name FROM " + databaseName + "." + tableName;
        }
    }

    public class LogManager
    {
        private const string LOG_DATABASENAME = "_bratevan";
        private const string LOG_TABLENAME_PREFIX = "log_";
        /// <summary>
        /// Buffer shared by all instances, holding boxed LogRequest values; it is only touched
        /// while holding mutex.
        /// </summary>
        private static ArrayList requests = new ArrayList();
        private static Mutex mutex = new Mutex();
        /// <summary>
        /// When false, addRequest drops new records; records already buffered are still flushed.
        /// </summary>
        public static bool enabled = true;

        /// <summary>
        /// Column definitions for the monthly table. Their order must match the data array built in
        /// flushRequests, where the id slot receives an empty string.
        /// </summary>
        private ColumnStruct[] columns = 
        {
            new ColumnStruct("id", MySqlFieldTypes.MYSQL_TYPE_LONG, 0, false, true, ColumnKeyTypes.PRIMARY, null, false),
            new ColumnStruct("user_name", MySqlFieldTypes.MYSQL_TYPE_STRING, 255, true, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("ip", MySqlFieldTypes.MYSQL_TYPE_STRING, 15, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("method_name", MySqlFieldTypes.MYSQL_TYPE_STRING, 255, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("result_code", MySqlFieldTypes.MYSQL_TYPE_LONG, 0, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("error_description", MySqlFieldTypes.MYSQL_TYPE_STRING, 255, true, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("time_taken", MySqlFieldTypes.MYSQL_TYPE_LONG, 0, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("time", MySqlFieldTypes.MYSQL_TYPE_DATETIME, 0, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("parameters", MySqlFieldTypes.MYSQL_TYPE_BLOB, 4096, false, ColumnKeyTypes.NONE, null, false),
            new ColumnStruct("atlas_name", MySqlFieldTypes.MYSQL_TYPE_STRING, 255, false, ColumnKeyTypes.NONE, null, false)
        };

        public LogManager()
        {
            if (requests == null)
                requests = new ArrayList();
        }

        /// <summary>
        /// Called for every logged call. The record stays in memory only until the next
        /// flushRequests.
        /// </summary>
        public static void addRequest(LogRequest request)
        {
            mutex.WaitOne();
            if(enabled)
                requests.Add(request);
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Creates the month table from columns, with utf8 and utf8_czech_ci and non-unique indexes
        /// on user_name, result_code and time. Returns true only for RESULT_OK.
        /// </summary>
        private bool createLogTable(DataManager.DataManager dataManager, string tableName)
        {
            IndexStruct[] indexes = {
                                        new IndexStruct("user_name_index", "user_name", false, false, IndexTypes.NONE_IDEX),
                                        new IndexStruct("result_code_index", "result_code", false, false, IndexTypes.NONE_IDEX),
                                        new IndexStruct("time_index", "time", false, false, IndexTypes.NONE_IDEX)
                                    };

            TableStruct table = new TableStruct(tableName, "utf8_czech_ci", "utf8", columns, indexes);
            ResultInfo result = dataManager.createTable(LOG_DATABASENAME, table, false);
            if (result.resultCode != ResultInfo.RESULT_OK)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Writes every buffered record into the table named for the month at flush time, so
        /// records taken just before a month ends but flushed after go into the new month's table.
        /// A failing row is logged and the loop goes on. A failure to open the database or create
        /// the table ends the flush. In every case finally clears the buffer and releases the
        /// mutex, so unsaved records are dropped, not retried.
        /// </summary>
        public void flushRequests()
        {
            try
            {
                mutex.WaitOne();
                DateTime now = DateTime.Now;
                if (requests == null || requests.Count < 1)
                    return;
                // Table name is "log_" + year + the CommonUtils.MONTHS entry for this month,
                // indexed from zero.
                string tableName = LOG_TABLENAME_PREFIX + now.Year.ToString() + CommonUtils.MONTHS[now.Month - 1];
                using (DataAccess.DataAccess dAccess = new DataAccess.DataAccess())
                {
                    DataManager.DataManager dManager = new DataManager.DataManager(dAccess.mySql);
                    if (!dManager.tableExists(LOG_DATABASENAME, tableName))
                        if (!createLogTable(dManager, tableName))
                            return;

                    foreach (LogRequest request in requests)
                    {
                        try
                        {
                            // Builds the row time from zero-padded parts, so a minute of 5 becomes
                            // "05".
                            String time = request.time.Year.ToString().PadLeft(4, '0') + "-" +
                                request.time.Month.ToString().PadLeft(2, '0') + "-" +
                                request.time.Day.ToString().PadLeft(2, '0') + "-" +
                                request.time.Hour.ToString().PadLeft(2, '0') + ":" +
                                request.time.Minute.ToString().PadLeft(2, '0') + ":" +
                                request.time.Second.ToString().PadLeft(2, '0');

                            // Parameters are stored as CRLF-separated lines, two per pair: the
                            // name ("..." when empty) and the value ("NULL" when null, "N/A" when
                            // its text is empty). For example, x=5 and y=null give
                            // "x\r\n5\r\ny\r\nNULL\r\n".
                            String parameters = "";
                            if (request.parameters != null)
                                foreach (NameValue value in request.parameters)
                                {
                                    if (!String.IsNullOrEmpty(value.Name))
                                        parameters += value.Name + "\r\n";
                                    else
                                        parameters += "...\r\n";
                                    if (value.Value != null && !String.IsNullOrEmpty(value.Value.ToString()))
                                        parameters += value.Value.ToString() + "\r\n";
                                    else
                                        if (value.Value == null)
                                            parameters += "NULL\r\n";
                                        else
                                            parameters += "N/A\r\n";

                                }

                            String atlasName = "N/A";
                            if (request.atlasName != null)
                                atlasName = request.atlasName;

                            // Order follows columns; an empty userName and a null atlasName are
                            // stored as N/A.
                            String[] data = new String[]{   "",
                                                            String.IsNullOrEmpty(request.userName) ? "N/A" : request.userName,
                                                            request.ip,
                                                            request.methodName,
                                                            request.resultCode.ToString(),
                                                            request.errorDescription,
                                                            request.timeTaken.ToString(),
                                                            time,
                                                            parameters,
                                                            atlasName};

                            ResultInfo result = dManager.insertRowIntoTable(LOG_DATABASENAME, tableName, columns, data);
                            // Turns a failed insert into an exception so the catch below logs it
                            // like any other row failure.
                            if (result.resultCode != ResultInfo.RESULT_OK)
                                throw new Exception(result.errorDescription);
                        }
                        catch(Exception ex)
                        {
                            Log.writeError(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.writeError(ex);
            }
            finally
            {
                requests.Clear();
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Counts the user's rows in the current year's table for MONTHS[month]. Here month counts
        /// from 0, unlike the Month - 1 used in flushRequests. The user name is escaped before it
        /// enters the SQL. Returns -1 when the table is missing, the query fails, no row comes back
        /// or anything throws. It holds the same mutex, so it waits for a running flush.
        /// </summary>
        public int getRequestsPerMonth(DataManager.DataManager dataManager, DataAccess.DataAccess dataAccess, string userName, byte month)
        {
            Query query = new Query();
            try
            {
                mutex.WaitOne();
                String tableName = LOG_TABLENAME_PREFIX + DateTime.Now.Year.ToString() + CommonUtils.MONTHS[month];
                if(!dataManager.tableExists(LOG_DATABASENAME, tableName))
                    return -1;

                String sqlQuery = "SELECT count(id) FROM " + tableName + " WHERE user_name = '" + dataAccess.mySql.getEscapeString(userName) + "'";
                query = dataAccess.mySql.executeQuery(sqlQuery, LOG_DATABASENAME);
                if (!query.succes)
                    return -1;

                // The COUNT query yields one row. Its first column is read as the count, and the
                // result set is freed on each exit path.
                if (!dataAccess.mySql.readNextRow(ref query))
                {
                    dataAccess.mySql.freeResultSet(query);
                    return -1;
                }

                int callsCount = dataAccess.mySql.readInt(0, query);
                dataAccess.mySql.freeResultSet(query);
                return callsCount;
            }
            catch
            {
                dataAccess.mySql.freeResultSet(query);
                return -1;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
