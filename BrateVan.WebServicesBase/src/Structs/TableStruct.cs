/*
 * Plain data types that describe a MySQL table's schema. ColumnStruct holds one column and
 * IndexStruct one index, and TableStruct groups arrays of them with the table's name, charset and
 * collation. The enums name the column types, the key kinds and the index kinds.
 */
namespace BrateVan.Structs
{
    /// <summary>
    /// types of MySQL columns, as in the MySQL C API
    /// </summary>
    public enum MySqlFieldTypes
    {
        /// <summary>
        /// Only these five codes are named; casting any other C API code gives an enum value with
        /// no name.
        /// </summary>
        MYSQL_TYPE_LONG = 3,
        MYSQL_TYPE_DOUBLE = 5,
        MYSQL_TYPE_DATETIME = 12,
        MYSQL_TYPE_BLOB = 252,
        MYSQL_TYPE_STRING = 254
    }

    public enum ColumnKeyTypes
    {
        /// <summary>
        /// NONE is the default (0), for a column that is not a primary key.
        /// </summary>
        NONE,
        PRIMARY
    }

    public enum IndexTypes
    {
        /// <summary>
        /// NONE_IDEX is the default (0), for an index that is not full-text.
        /// </summary>
        NONE_IDEX,
        FULLTEXT
    }

    /// <summary>
    /// column of a table
    /// </summary>
    public class ColumnStruct
    {
        public string name;
        public MySqlFieldTypes type;
        /// <summary>
        /// Length as given; MainComponent passes 0 when it reports columns of a data record.
        /// </summary>
        public int length;
        public bool nullable;
        public bool autoIncrement;
        public ColumnKeyTypes key;
        /// <summary>
        /// column referenced by a foreign key, as "table(column)"; null for none
        /// </summary>
        public string reference;
        public bool isUnsigned;

        /// <summary>
        /// Stores every argument as given, without checking it.
        /// </summary>
        public ColumnStruct(string name, MySqlFieldTypes type, int length, bool nullable, bool autoIncrement, ColumnKeyTypes key, string reference, bool isUnsigned)
        {
            this.name = name;
            this.type = type;
            this.length = length;
            this.nullable = nullable;
            this.autoIncrement = autoIncrement;
            this.key = key;
            this.reference = reference;
            this.isUnsigned = isUnsigned;
        }

        /// <summary>
        /// Overload for columns that are not auto-increment: it forwards false for autoIncrement,
        /// and MainComponent builds its columns with it.
        /// </summary>
        public ColumnStruct(string name, MySqlFieldTypes type, int length, bool nullable, ColumnKeyTypes key, string reference, bool isUnsigned)
            : this(name, type, length, nullable, false, key, reference, isUnsigned)
        {
        }
    }

    /// <summary>
    /// index of a table
    /// </summary>
    public class IndexStruct
    {
        public string indexName;
        public string column;
        public bool unique;
        public bool descending;
        public IndexTypes type;

        public IndexStruct(string indexName, string column, bool unique, bool descending, IndexTypes type)
        {
            this.indexName = indexName;
            this.column = column;
            this.unique = unique;
            this.descending = descending;
            this.type = type;
        }
    }

    /// <summary>
    /// table with its columns and indexes
    /// </summary>
    public class TableStruct
    {
        public string name;
        public string collation;
        public string charset;
        public ColumnStruct[] columns;
        public IndexStruct[] indexes;

        /// <summary>
        /// The column and index arrays are kept by reference, so later changes to them show through
        /// this TableStruct.
        /// </summary>
        public TableStruct(string name, string collation, string charset, ColumnStruct[] columns, IndexStruct[] indexes)
        {
            this.name = name;
            this.collation = collation;
            this.charset = charset;
            this.columns = columns;
            this.indexes = indexes;
        }
    }
}
