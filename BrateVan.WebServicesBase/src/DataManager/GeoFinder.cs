using System;
using System.Collections.Generic;
using BrateVan.CWrappers;
using BrateVan.Structs;

namespace BrateVan.DataManager
{
    /// <summary>
    /// records of a data table whose entities are nearest to a point, page by page
    /// </summary>
    public class GeoFinder
    {
        private BrateVan.DataAccess.DataAccess dataAccess;
        private Atlas atlas;
        private string tableName;
        private SubLayer subLayer;
        private int pageSize = 10;
        private int pageIndex;
        private int totalRecordCount;
        private string fromWhere;
        private string orderLimit;
        private List<int> graphicsIds = new List<int>();

        /// <summary>
        /// Only the first binding picks the sublayer. Throws when the table has no binding or the
        /// sublayer lookup fails.
        /// </summary>
        public GeoFinder(BrateVan.DataAccess.DataAccess dataAccess, DataManager dataManager, Atlas atlas, string tableName)
        {
            this.dataAccess = dataAccess;
            this.atlas = atlas;
            this.tableName = tableName;
            DataBinding[] bindings = dataManager.getDataBindingsForTable(atlas, atlas.atlasId, tableName);
            if (bindings.Length == 0)
                throw new Exception("Table " + tableName + " is not bound to a sublayer");
            SubLayerResult result = dataAccess.getSubLayerByTableName(bindings[0].tableName1, atlas);
            if (result.resultCode != ResultInfo.RESULT_OK)
                throw new Exception(result.errorDescription);
            subLayer = result.subLayer;
        }

        public void setPageSize(int pageSize)
        {
            // Zero or negative sizes become 1, so a page always asks for at least one row.
            this.pageSize = Math.Max(1, pageSize);
        }

        public int getPageSize()
        {
            return pageSize;
        }

        /// <summary>
        /// search the records nearest to x, y (internal coordinates)
        /// </summary>
        /// <param name="maxRecordCount">at most this many records, -1 for no limit</param>
        /// <param name="maxDistance">at most this far, 0 or less for no limit</param>
        /// <param name="referencePoint">distance to the entity's position (CENTER) or its bounding rectangle (QUADRANT)</param>
        /// <param name="nearestFirst">order from the nearest</param>
        public void setNearestFromPointSearch(int x, int y, int maxRecordCount, int maxDistance, ReferencePointTypes referencePoint, bool nearestFirst)
        {
            string dx, dy;
            // A flags test: any value holding the CENTER bit measures to the position. Everything
            // else measures to the bounding rectangle.
            if ((referencePoint & ReferencePointTypes.REFERENCE_POINT_CENTER) != 0)
            {
                dx = "(e.x - " + x + ")";
                dy = "(e.y - " + y + ")";
            }
            else
            {
                // The gap to the rectangle along each axis, 0 when the point lies inside it. E.g.
                // x_min 10, x_max 20, x 25 gives GREATEST(-15, 0, 5) = 5.
                dx = "GREATEST(e.x_min - " + x + ", 0, " + x + " - e.x_max)";
                dy = "GREATEST(e.y_min - " + y + ", 0, " + y + " - e.y_max)";
            }
            string distance = "SQRT(POW(" + dx + ", 2) + POW(" + dy + ", 2))";
            // The first column of the data table is taken as the key matched to e.record_id.
            string idColumn = dataAccess.mySql.getFieldList(atlas.databaseName, tableName)[0].getName();
            fromWhere = " FROM entities e JOIN `" + tableName + "` d ON d.`" + idColumn + "` = e.record_id WHERE e.sublayer_id = " + subLayer.subLayerId
                + (maxDistance > 0 ? " AND " + distance + " <= " + maxDistance : "");
            // e.id breaks ties between equal distances. This keeps the order fixed, so LIMIT pages
            // neither overlap nor skip rows.
            orderLimit = " ORDER BY " + distance + (nearestFirst ? "" : " DESC") + ", e.id";
            // The count ignores maxRecordCount; the cap is applied afterwards. getPage is limited
            // only through this capped total.
            totalRecordCount = dataAccess.mySql.ExecuteScalar("SELECT COUNT(*)" + fromWhere, atlas.databaseName);
            if (maxRecordCount >= 0)
                totalRecordCount = Math.Min(totalRecordCount, maxRecordCount);
        }

        /// <summary>
        /// records of a page (all columns of the data table), nearest first
        /// </summary>
        public Query getPage(int pageIndex)
        {
            this.pageIndex = pageIndex;
            // Rows left for this page, clamped to 0..pageSize. E.g. pageSize 10 and total 25 give
            // 5 rows for page 2 and 0 for page 3.
            int count = Math.Max(0, Math.Min(pageSize, totalRecordCount - pageIndex * pageSize));
            string limit = " LIMIT " + (pageIndex * pageSize) + ", " + count;
            // Same FROM, ORDER and LIMIT as the returned query, so graphicsIds[i] belongs to row i
            // of it.
            graphicsIds = DataReader.Rows(dataAccess.mySql, "SELECT e.id" + fromWhere + orderLimit + limit, atlas.databaseName)
                .ConvertAll(row => int.Parse(row[0]));
            // The caller frees the returned query through freeResultSet.
            return dataAccess.mySql.executeQuery("SELECT d.*" + fromWhere + orderLimit + limit, atlas.databaseName);
        }

        public SubLayer getSublayer()
        {
            return subLayer;
        }

        public bool hasMoreRecords()
        {
            // E.g. pageSize 10 and total 25: true after pages 0 and 1, false after page 2.
            return (pageIndex + 1) * pageSize < totalRecordCount;
        }

        public int getTotalRecordCount()
        {
            return totalRecordCount;
        }

        /// <summary>
        /// id of the entity of a row of the last page
        /// </summary>
        public int getGraphicsId(int rowIndex)
        {
            // rowIndex counts rows of the last getPage. An index outside that page throws.
            return graphicsIds[rowIndex];
        }

        public void freeResultSet(Query query)
        {
            dataAccess.mySql.freeResultSet(query);
        }

        public void dispose()
        {
            // Only the ids are dropped. Queries are freed through freeResultSet.
            graphicsIds.Clear();
        }
    }
}
