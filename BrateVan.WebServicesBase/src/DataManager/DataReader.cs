using System.Collections.Generic;
using BrateVan.CWrappers;

namespace BrateVan.DataManager
{
    /// <summary>
    /// rows of a query, read one after another
    /// </summary>
    public class DataReader
    {
        /// <summary>
        /// mySql.readNextRow takes this field by ref, so the wrapper may replace the query on any
        /// read. Read query members after that call, not before.
        /// </summary>
        private MySqlWrapper mySql;
        private Query query;

        public DataReader(MySqlWrapper mySql, Query query)
        {
            this.mySql = mySql;
            this.query = query;
        }

        /// <summary>
        /// names of the columns as the query gives them (aliases)
        /// </summary>
        public string[] getColumnsDescription()
        {
            return System.Array.ConvertAll(query.fields, field => field.getName());
        }

        /// <summary>
        /// names of the columns in their tables
        /// </summary>
        public string[] getColumnsName()
        {
            // A null or empty original name falls back to the alias, so every entry has a name
            // whenever getName gives one.
            return System.Array.ConvertAll(query.fields, field => string.IsNullOrEmpty(field.getOriginalName()) ? field.getName() : field.getOriginalName());
        }

        public bool readNextRow()
        {
            return mySql.readNextRow(ref query);
        }

        /// <summary>
        /// value of a column, null for NULL
        /// </summary>
        public string getString(int index)
        {
            // NULL is tested first and returned as null, so it stays apart from any string the
            // column holds.
            return mySql.isNull(index, query) ? null : mySql.readUTF8String(index, query);
        }

        public object getObject(int index)
        {
            // Always a string or null, never a typed value.
            return getString(index);
        }

        public int getInt(int index)
        {
            return mySql.readInt(index, query);
        }

        public void freeResultSet()
        {
            mySql.freeResultSet(query);
        }

        /// <summary>
        /// all rows of a query, values as strings (null for NULL)
        /// </summary>
        internal static List<string[]> Rows(MySqlWrapper mySql, string sql, string databaseName)
        {
            List<string[]> rows = new List<string[]>();
            DataReader reader = new DataReader(mySql, mySql.executeQuery(sql, databaseName));
            // The result set is freed even when reading a row throws. If executeQuery throws,
            // there is nothing yet to free.
            try
            {
                while (reader.readNextRow())
                {
                    // Uses the reader's query, which readNextRow may have just replaced.
                    string[] row = new string[reader.query.fieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.getString(i);
                    rows.Add(row);
                }
            }
            finally
            {
                reader.freeResultSet();
            }
            return rows;
        }

        /// <summary>
        /// a string as an SQL literal
        /// </summary>
        internal static string Quote(MySqlWrapper mySql, string value)
        {
            // null becomes the bare keyword NULL, without quotes. Any other value is escaped by
            // the wrapper and put in single quotes, e.g. abc gives 'abc'.
            return value == null ? "NULL" : "'" + mySql.getEscapeString(value) + "'";
        }
    }
}
