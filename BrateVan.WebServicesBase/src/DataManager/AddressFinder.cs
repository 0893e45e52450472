/*
 * Searches the addresses table of one atlas and returns the result page by page. setAddressSearch
 * must be called first: it builds the SELECT from the given parts, stores it and stores its total
 * row count. getPage runs the stored SELECT for one page and records that page index, and
 * hasMoreRecords compares the recorded index against the stored count. Each Query returned by
 * getPage is handed back to freeResultSet.
 */
using System.Collections.Generic;
using BrateVan.CWrappers;
using BrateVan.Structs;

namespace BrateVan.DataManager
{
    /// <summary>
    /// what an address search gives: whole addresses, streets or towns
    /// </summary>
    public enum ResultAddressPartEnum
    {
        ADDRESS,
        STREET,
        TOWN
    }

    /// <summary>
    /// how the names given are matched
    /// </summary>
    public enum AddressSearchPrecisionEnum
    {
        EXACT,
        BEGINS_WITH,
        CONTAINS
    }

    /// <summary>
    /// search of the address table of an atlas, page by page
    /// </summary>
    public class AddressFinder
    {
        public const string ADDRESS_TABLE = "addresses";

        private BrateVan.DataAccess.DataAccess dataAccess;
        private Atlas atlas;
        /// <summary>
        /// default page size; setPageSize keeps it at 1 or more.
        /// </summary>
        private uint pageSize = 10;
        private int pageIndex;
        /// <summary>
        /// set by setAddressSearch and reused by every getPage call.
        /// </summary>
        private string select;
        private int totalRecordCount;

        public AddressFinder(BrateVan.DataAccess.DataAccess dataAccess, Atlas atlas)
        {
            this.dataAccess = dataAccess;
            this.atlas = atlas;
        }

        public void setPageSize(uint pageSize)
        {
            // 0 becomes 1, so every page has at least one row and hasMoreRecords never divides the
            // results into empty pages.
            this.pageSize = System.Math.Max(1, pageSize);
        }

        public uint getPageSize()
        {
            return pageSize;
        }

        public string getResultTableName()
        {
            return ADDRESS_TABLE;
        }

        private string match(string column, string value, AddressSearchPrecisionEnum precision)
        {
            if (precision == AddressSearchPrecisionEnum.EXACT)
                return column + " = " + DataReader.Quote(dataAccess.mySql, value);
            // % and _ get a backslash after the general escaping, so LIKE matches them literally
            // rather than as wildcards.
            string escaped = dataAccess.mySql.getEscapeString(value).Replace("%", "\\%").Replace("_", "\\_");
            // for example, "Main" gives street LIKE 'Main%' for BEGINS_WITH and street LIKE
            // '%Main%' for CONTAINS.
            return column + " LIKE '" + (precision == AddressSearchPrecisionEnum.CONTAINS ? "%" : "") + escaped + "%'";
        }

        /// <summary>
        /// set the search; numbers of 0 or less, a blank entrance and empty names are not searched
        /// </summary>
        public ResultInfo setAddressSearch(int number1, int number2, char entrance, string street, string urbanNeighbourhood, string partOfTown,
            string town, string postCode, string primaryLocation, string secondaryLocation, ResultAddressPartEnum resultAddressPart, AddressSearchPrecisionEnum precision)
        {
            List<string> conditions = new List<string>();
            if (number1 > 0) conditions.Add("number1 = " + number1);
            if (number2 > 0) conditions.Add("number2 = " + number2);
            if (entrance != '\0' && entrance != ' ') conditions.Add("entrance = " + DataReader.Quote(dataAccess.mySql, entrance.ToString()));
            // columns and values are paired by position, so both arrays must keep the same order.
            string[] columns = { "street", "urban_neighbourhood", "part_of_town", "town", "post_code", "primary_location", "secondary_location" };
            string[] values = { street, urbanNeighbourhood, partOfTown, town, postCode, primaryLocation, secondaryLocation };
            for (int i = 0; i < columns.Length; i++)
                if (!string.IsNullOrEmpty(values[i]))
                    conditions.Add(match(columns[i], values[i], precision));
            // with no condition, the stored SELECT and count are left as the last successful
            // search set them.
            if (conditions.Count == 0)
                return new ResultInfo(ResultInfo.RESULT_BAD_REQUEST, "No part of the address was given");

            string where = " FROM " + ADDRESS_TABLE + " WHERE " + string.Join(" AND ", conditions.ToArray());
            switch (resultAddressPart)
            {
                case ResultAddressPartEnum.TOWN:
                    // one row per town and post code pair; MIN(id) supplies a representative id,
                    // so three addresses in one town give one row with the smallest id.
                    select = "SELECT MIN(id) AS id, town, post_code" + where + " GROUP BY town, post_code ORDER BY town";
                    break;
                case ResultAddressPartEnum.STREET:
                    select = "SELECT MIN(id) AS id, street, part_of_town, town, post_code" + where + " GROUP BY street, part_of_town, town, post_code ORDER BY street, town";
                    break;
                default:
                    select = "SELECT *" + where + " ORDER BY street, number1, number2, id";
                    break;
            }
            // counting over the SELECT as a derived table counts grouped rows, not addresses; for
            // example, 40 addresses in 2 towns give 2 when searching by town.
            totalRecordCount = dataAccess.mySql.ExecuteScalar("SELECT COUNT(*) FROM (" + select + ") found", atlas.databaseName);
            ResultInfo result = new ResultInfo();
            // a search with no hits still returns a successful result, with only a warning set.
            if (totalRecordCount == 0)
                result.warning = "No address was found";
            return result;
        }

        /// <summary>
        /// rows of a page, and the first row of the next page when there is one
        /// </summary>
        public Query getPage(int pageIndex)
        {
            this.pageIndex = pageIndex;
            // the offset is pageIndex*pageSize and one extra row is fetched to show whether a next
            // page exists; for example, page 2 with size 10 gives LIMIT 20, 11.
            return dataAccess.mySql.executeQuery(select + " LIMIT " + (pageIndex * pageSize) + ", " + (pageSize + 1), atlas.databaseName);
        }

        public bool hasMoreRecords()
        {
            // for example, with 25 rows and a size of 10, page 1 gives 20 < 25, which is true, and
            // page 2 gives 30 < 25, which is false.
            return (pageIndex + 1) * pageSize < totalRecordCount;
        }

        public void freeResultSet(Query query)
        {
            dataAccess.mySql.freeResultSet(query);
        }
    }
}
