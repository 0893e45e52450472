/*
 * Creates databases, tables and rows, and reads the data-table metadata of an atlas from its
 * table_descriptions and data_bindings tables. It works on a MySqlWrapper passed in by the caller,
 * which it neither creates nor disposes. The create and insert methods build the SQL text
 * themselves and turn a MySqlException into an internal-error ResultInfo. The read methods go
 * through DataReader.Rows, which returns string rows with null for NULL. The description, zoom and
 * short-description methods all share tableDescription, which runs its query again on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrateVan.CWrappers;
using BrateVan.CWrappers.MySql;
using BrateVan.Structs;

namespace BrateVan.DataManager
{
    /// <summary>
    /// tables of a database and the data tables of an atlas: descriptions, bindings to entities, search
    /// </summary>
    public class DataManager
    {
        private MySqlWrapper mySql;

        public DataManager(MySqlWrapper mySql)
        {
            this.mySql = mySql;
        }

        private List<string[]> rows(string sql, string databaseName)
        {
            return DataReader.Rows(mySql, sql, databaseName);
        }

        private string quote(string value)
        {
            return DataReader.Quote(mySql, value);
        }

        public bool tableExists(string databaseName, string tableName)
        {
            // the database argument is null here because the lookup names the schema in its own
            // WHERE clause.
            return mySql.ExecuteScalar("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = " + quote(databaseName)
                + " AND TABLE_NAME = " + quote(tableName), null) > 0;
        }

        /// <summary>
        /// for example, an unsigned LONG column gives "INT UNSIGNED", and a column of any unlisted
        /// type with length 0 gives VARCHAR(255).
        /// </summary>
        private static string columnType(ColumnStruct column)
        {
            switch (column.type)
            {
                case MySqlFieldTypes.MYSQL_TYPE_LONG: return "INT" + (column.isUnsigned ? " UNSIGNED" : "");
                case MySqlFieldTypes.MYSQL_TYPE_DOUBLE: return "DOUBLE";
                case MySqlFieldTypes.MYSQL_TYPE_DATETIME: return "DATETIME";
                case MySqlFieldTypes.MYSQL_TYPE_BLOB: return "BLOB";
                default: return "VARCHAR(" + (column.length > 0 ? column.length : 255) + ")";
            }
        }

        /// <summary>
        /// create a table (and its database when missing)
        /// </summary>
        /// <param name="dropExisting">drop a table of the same name first</param>
        public ResultInfo createTable(string databaseName, TableStruct table, bool dropExisting)
        {
            // the database, the optional drop and the table are created by one script of
            // statements separated by semicolons.
            StringBuilder sql = new StringBuilder();
            sql.Append("CREATE DATABASE IF NOT EXISTS `" + databaseName + "`;");
            if (dropExisting)
                sql.Append("DROP TABLE IF EXISTS `" + databaseName + "`.`" + table.name + "`;");
            sql.Append("CREATE TABLE `" + databaseName + "`.`" + table.name + "` (");
            List<string> parts = new List<string>();
            foreach (ColumnStruct column in table.columns)
            {
                // each column definition is followed directly by its primary-key and foreign-key
                // clauses; the reference text goes after REFERENCES exactly as given.
                parts.Add("`" + column.name + "` " + columnType(column) + (column.nullable ? " NULL" : " NOT NULL")
                    + (column.autoIncrement ? " AUTO_INCREMENT" : ""));
                if (column.key == ColumnKeyTypes.PRIMARY)
                    parts.Add("PRIMARY KEY (`" + column.name + "`)");
                if (column.reference != null)
                    parts.Add("FOREIGN KEY (`" + column.name + "`) REFERENCES " + column.reference);
            }
            if (table.indexes != null)
                foreach (IndexStruct index in table.indexes)
                    parts.Add((index.type == IndexTypes.FULLTEXT ? "FULLTEXT " : index.unique ? "UNIQUE " : "") + "KEY `" + index.indexName
                        + "` (`" + index.column + "`" + (index.descending ? " DESC" : "") + ")");
            sql.Append(string.Join(", ", parts.ToArray()) + ")");
            // the character set and collation are added only when they are given.
            if (table.charset != null)
                sql.Append(" CHARACTER SET " + table.charset);
            if (table.collation != null)
                sql.Append(" COLLATE " + table.collation);
            try
            {
                mySql.executeScript(sql.ToString(), null);
            }
            catch (MySqlException e)
            {
                // only MySqlException is turned into a result, and other exceptions reach the
                // caller.
                return new ResultInfo(ResultInfo.RESULT_INTERNAL_ERROR, e.Message);
            }
            return new ResultInfo();
        }

        /// <summary>
        /// insert a row; an empty value of an auto increment column and a null value insert NULL
        /// </summary>
        public ResultInfo insertRowIntoTable(string databaseName, string tableName, ColumnStruct[] columns, string[] values)
        {
            // values is read by the same index as columns, so it needs at least as many entries.
            string[] names = new string[columns.Length];
            string[] literals = new string[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                names[i] = "`" + columns[i].name + "`";
                // an empty value for an auto-increment column becomes NULL, a null value becomes
                // NULL through quote, and any other value, an empty one included, becomes a quoted
                // literal.
                literals[i] = columns[i].autoIncrement && values[i] == "" ? "NULL" : quote(values[i]);
            }
            try
            {
                mySql.executeNonQuery("INSERT INTO `" + tableName + "` (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", literals) + ")", databaseName);
            }
            catch (MySqlException e)
            {
                return new ResultInfo(ResultInfo.RESULT_INTERNAL_ERROR, e.Message);
            }
            return new ResultInfo();
        }

        private string[] tableDescription(Atlas atlas, string tableName)
        {
            // the returned row holds description, optimal_zoom and short_description_columns at
            // indices 0 to 2; with no matching row the method returns null.
            List<string[]> found = rows("SELECT description, optimal_zoom, short_description_columns FROM table_descriptions WHERE table_name = "
                + quote(tableName), atlas.databaseName);
            return found.Count == 0 ? null : found[0];
        }

        public string getDescriptionForTable(Atlas atlas, string tableName)
        {
            string[] description = tableDescription(atlas, tableName);
            return description == null ? null : description[0];
        }

        /// <summary>
        /// pixel ratio (internal units per pixel) that shows the table's records best; 1 when not given
        /// </summary>
        public double getOptimalZoomForTable(Atlas atlas, string tableName)
        {
            string[] description = tableDescription(atlas, tableName);
            // parsed with the invariant culture; a row whose optimal_zoom is NULL reaches Parse as
            // null and throws.
            return description == null ? 1 : double.Parse(description[1], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// values of the table's short description columns joined by ", "; without them the second value (the first is the id)
        /// </summary>
        public string getItemShortDescription(string[] values, string[] descriptions, Atlas atlas, string tableName)
        {
            string[] description = tableDescription(atlas, tableName);
            if (description == null || string.IsNullOrEmpty(description[2]))
                return values.Length > 1 ? values[1] : values[0];
            List<string> parts = new List<string>();
            // for example, "street, town" with descriptions [id, street, town] and values [5,
            // Main, Leeds] gives "Main, Leeds"; unknown names and null values are skipped.
            foreach (string column in description[2].Split(','))
            {
                int index = Array.IndexOf(descriptions, column.Trim());
                if (index >= 0 && values[index] != null)
                    parts.Add(values[index]);
            }
            return string.Join(", ", parts.ToArray());
        }

        public DataBinding[] getDataBindingsForTable(Atlas atlas, string atlasId, string tableName)
        {
            return rows("SELECT sublayer_table, data_table FROM data_bindings WHERE data_table = " + quote(tableName), atlas.databaseName)
                .ConvertAll(row => new DataBinding { tableName1 = row[0], tableName2 = row[1] }).ToArray();
        }

        /// <summary>
        /// ids of the entities of a sublayer table that show a record of a data table bound to it
        /// </summary>
        public int[] getEntitiesIdByDataTableId(Atlas atlas, string dataTable, string subLayerTable, int recordId)
        {
            // entities are joined to their sublayer and then to the binding of that sublayer's
            // table, and the result is ordered by entity id.
            return rows("SELECT e.id FROM entities e JOIN sublayers s ON s.sublayer_id = e.sublayer_id"
                + " JOIN data_bindings b ON b.sublayer_table = s.table_name"
                + " WHERE s.table_name = " + quote(subLayerTable) + " AND b.data_table = " + quote(dataTable)
                + " AND e.record_id = " + recordId + " ORDER BY e.id", atlas.databaseName)
                .ConvertAll(row => int.Parse(row[0])).ToArray();
        }

        public TableStruct[] getTablesToSearch(Atlas atlas)
        {
            // only the name of each searchable table is filled; the other parts are passed as
            // null.
            return rows("SELECT table_name FROM table_descriptions WHERE searchable <> 0", atlas.databaseName)
                .ConvertAll(row => new TableStruct(row[0], null, null, null, null)).ToArray();
        }
    }
}
