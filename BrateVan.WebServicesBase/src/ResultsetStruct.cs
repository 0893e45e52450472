using BrateVan.CWrappers;
using BrateVan.DataAccess;
using BrateVan.StyleStructs;

namespace BrateVan.WebServicesBase
{
    /// <summary>Represents a resultset of a report query execution.</summary>
    /// <remarks>Instances of this struct are used with <b>ReportResponseStruct</b>.</remarks>
    public struct ResultsetStruct
    {
        /// <summary>Gets or sets the total number of records in this resultset.</summary>
        public uint recordCount;

        /// <summary>Gets or sets the current page index within the resultset.</summary>
        public uint pageIndex;

        /// <summary>Gets or sets the number of records in a page within the resultset.</summary>
        public uint pageSize;

        /// <summary>Gets or sets a value indicating whether the resultset has more records.</summary>
        /// <remarks>Replaces the 'IsPartial' value used with old XML records from the DataManager - that member
        /// was made obsolete in favour of partial results at the record level (using page index and page size)</remarks>
        public bool hasMoreRecords;

        /// <summary>An array of rows (records) in this resultset.</summary>
        /// <remarks>The RowStruct.Columns member of each row correspond to <b>columnNames</b> and
        /// <b>columnDescriptions</b>.<br />The length of this array corresponds to <b>pageSize</b>.</remarks>
        public RowStruct[] rowStructs;

        /// <summary>Representative name for the records collection.</summary>
        /// <remarks>In DataManager XML records, this member was named "ContentType" - but redundant information
        /// in AtlasMapSvr which has been superseded (originally to hold image format information for webservice clients).</remarks>
        public string tableName;

        /// <summary>Representative description for the records collection.</summary>
        /// <remarks>In DataManager XML records, this member was named "AdditionalInformation"
        /// - but redundant information in AtlasMapSvr which has been superseded (originally designed for usage
        /// with .NET DataSets in the defunct AtlasMapWebService 1 and 2).</remarks>
        public string tableDescription;

        /// <summary>Optimal scale for displaying map data based on this resultset.</summary>
        public int optimalMapScale;

        /// <summary>Name of index atlas (eg "Australia").</summary>
        /// <remarks>In DataManager XML records, this member was named "AtlasIndexName" - superseded by
        /// further redundant information in AtlasMapSvr which now handles multiple atlases.</remarks>
        public string atlasName;

        /// <summary>Layer Id of map highlight/theme which was created by this data query. Matches original DataManager setup</summary>
        /// <remarks>Negative numbers used for AtlasMapSvr 'native' layers which are not based on user DB queries.</remarks>
        public int layerId;

        /// <summary>Sub Layer Id of map highlight/theme which was created by this data query. Matches original DataManager setup</summary>
        /// <remarks>Negative numbers used for AtlasMapSvr 'native' layers which are not based on user DB queries.</remarks>
        public int subLayerId;

        /// <summary>An array of column names - which correspond to (ColumnValue.columnNameIndex - 1) indexes.</summary>
        public string[] columnNames;

        /// <summary>An array of column descriptions - which correspond to (ColumnValue.columnNameIndex - 1) indexes
        /// used by <b>columnNames</b>.</summary>
        public string[] columnDescriptions;
        
        /// <summary>Specifies the coordinate system used to represent geometry in this resultset.</summary>
        public CoordTypeEnum coordType;
    }
}
