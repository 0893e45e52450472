/*
 * Wraps a DataAccess and a DataManager built on the same MySQL connection, and offers four
 * services: atlas lookup, paged full-text search of a data table, a nearest-entity finder, and
 * lookup of the data record behind a map entity. Each query runs against the atlas's own database.
 * fulltextSearch reads the table's full-text index columns from information_schema and builds one
 * FROM/WHERE clause. It uses that clause for a count and then for a LIMIT page.
 * getDataRecordFromEntity joins entities, sublayers and data bindings to find the table and record
 * id, then selects the row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrateVan.CWrappers;
using BrateVan.DataManager;
using BrateVan.Structs;

namespace BrateVan.Public
{
    /// <summary>
    /// the data of the atlases as the web services use them
    /// </summary>
    public class MainComponent
    {
        public BrateVan.DataAccess.DataAccess dataAccess;
        public BrateVan.DataManager.DataManager dataManager;

        public MainComponent(BrateVan.DataAccess.DataAccess dataAccess)
        {
            this.dataAccess = dataAccess;
            this.dataManager = new BrateVan.DataManager.DataManager(dataAccess.mySql);
        }

        /// <summary>
        /// Returns true only when the result code is RESULT_OK; atlas is assigned from the result
        /// either way, so check the return value before using it.
        /// </summary>
        public bool getAtlasById(string atlasId, out Atlas atlas)
        {
            AtlasResult result = dataAccess.getAtlasById(atlasId);
            atlas = result.atlas;
            return result.resultCode == ResultInfo.RESULT_OK;
        }

        /// <summary>
        /// a phrase for a boolean full-text search: each word must begin a word of the record
        /// </summary>
        public string transformFullTextPhrase(string phrase)
        {
            List<string> words = new List<string>();
            // Splits on spaces, tabs, line breaks, commas and semicolons, dropping empty pieces.
            foreach (string word in phrase.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Operator characters are stripped from both ends only, e.g. "-(brno" becomes
                // "brno" and then "+brno*"; a word made only of such characters is dropped, and
                // all-operator input yields an empty string.
                string plain = word.Trim('+', '-', '<', '>', '(', ')', '~', '*', '"', '@');
                if (plain.Length > 0)
                    words.Add("+" + plain + "*");
            }
            return string.Join(" ", words.ToArray());
        }

        /// <summary>
        /// records of a data table matching a full-text phrase, a page of them
        /// </summary>
        /// <param name="levelFilter">dot-separated level (e.g. "CZ.JM.BRNO") that the records' column "level" must begin with, null for none</param>
        /// <param name="levelBubbling">how many parts of the level filter are used</param>
        public DataReader fulltextSearch(Atlas atlas, string table, string phrase, uint pageSize, uint pageIndex, out bool hasMoreRecords, string levelFilter, int levelBubbling)
        {
            // Column names of the table's FULLTEXT indexes, ordered by index name and position;
            // MATCH must name the columns of a full-text index, so a table without one throws.
            List<string[]> indexed = DataReader.Rows(dataAccess.mySql, "SELECT COLUMN_NAME FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = "
                + DataReader.Quote(dataAccess.mySql, atlas.databaseName) + " AND TABLE_NAME = " + DataReader.Quote(dataAccess.mySql, table)
                + " AND INDEX_TYPE = 'FULLTEXT' ORDER BY INDEX_NAME, SEQ_IN_INDEX", null);
            if (indexed.Count == 0)
                throw new Exception("Table " + table + " has no full-text index");
            // Each column name is back-quoted for the MATCH list.
            string[] columns = indexed.ConvertAll(row => "`" + row[0] + "`").ToArray();

            string where = " FROM `" + table + "` WHERE MATCH(" + string.Join(", ", columns) + ") AGAINST("
                + DataReader.Quote(dataAccess.mySql, phrase) + " IN BOOLEAN MODE)";
            if (!string.IsNullOrEmpty(levelFilter) && levelBubbling > 0)
            {
                string[] parts = levelFilter.Split('.');
                // Keeps the first levelBubbling parts: "CZ.JM.BRNO" with 2 gives "CZ.JM", with 5
                // all three; the next line escapes % and _ so LIKE takes them literally and
                // appends % for a prefix match.
                string level = string.Join(".", parts, 0, Math.Min(levelBubbling, parts.Length));
                where += " AND `level` LIKE '" + dataAccess.mySql.getEscapeString(level).Replace("%", "\\%").Replace("_", "\\_") + "%'";
            }
            int total = dataAccess.mySql.ExecuteScalar("SELECT COUNT(*)" + where, atlas.databaseName);
            // Page indexes start at 0: pageSize 10, pageIndex 1 and 25 matches give 20 < 25, so
            // more records follow; with 20 matches they don't.
            hasMoreRecords = (pageIndex + 1) * pageSize < total;
            // The offset pageIndex * pageSize is computed in uint arithmetic.
            return new DataReader(dataAccess.mySql, dataAccess.mySql.executeQuery("SELECT *" + where + " LIMIT " + (pageIndex * pageSize) + ", " + pageSize, atlas.databaseName));
        }

        public GeoFinder getGeoFinder(Atlas atlas, string table, int x, int y, int maxRecordCount, int maxDistance)
        {
            return new GeoFinder(dataAccess, dataManager, atlas, table);
        }

        /// <summary>
        /// the record of the data table bound to the entity's sublayer; null when there is no data table or record
        /// </summary>
        public DataReader getDataRecordFromEntity(Atlas atlas, int subLayerId, int id, out ColumnStruct[] tableColumns, out string tableName, out string tableDescription)
        {
            tableColumns = null;
            tableName = null;
            tableDescription = null;
            // Entities without a record id are excluded, so they make the method return null.
            List<string[]> found = DataReader.Rows(dataAccess.mySql, "SELECT b.data_table, e.record_id FROM entities e"
                + " JOIN sublayers s ON s.sublayer_id = e.sublayer_id JOIN data_bindings b ON b.sublayer_table = s.table_name"
                + " WHERE e.sublayer_id = " + subLayerId + " AND e.id = " + id + " AND e.record_id IS NOT NULL", atlas.databaseName);
            if (found.Count == 0)
                return null;
            // When several rows match, only the first row's table and record id are used.
            tableName = found[0][0];
            tableDescription = dataManager.getDescriptionForTable(atlas, tableName);
            MySqlField[] fields = dataAccess.mySql.getFieldList(atlas.databaseName, tableName);
            // Every column is reported as a nullable string of length 0 with no key, whatever its
            // real type.
            tableColumns = Array.ConvertAll(fields, field => new ColumnStruct(field.getName(), MySqlFieldTypes.MYSQL_TYPE_STRING, 0, true, ColumnKeyTypes.NONE, null, false));
            // The table's first column is taken as the record key; record_id is parsed as an int
            // before it goes into the SQL.
            Query query = dataAccess.mySql.executeQuery("SELECT * FROM `" + tableName + "` WHERE `" + fields[0].getName() + "` = " + int.Parse(found[0][1]), atlas.databaseName);
            return new DataReader(dataAccess.mySql, query);
        }
    }
}
