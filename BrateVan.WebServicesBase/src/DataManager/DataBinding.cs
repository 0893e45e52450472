using System;

namespace BrateVan.DataManager
{
    /// <summary>
    /// binding of a data table (tableName2) to the sublayer table of its entities (tableName1)
    /// </summary>
    public class DataBinding
    {
        /// <summary>
        /// the sublayer table (sublayer_table in data_bindings)
        /// </summary>
        public string tableName1;
        /// <summary>
        /// the data table (data_table in data_bindings)
        /// </summary>
        public string tableName2;
    }

    /// <summary>
    /// change made to a record
    /// </summary>
    public enum UpdatableAction
    {
        /// <summary>
        /// the numbers follow declaration order from 0, so reordering changes them
        /// </summary>
        INSERT,
        UPDATE,
        DELETE
    }

    /// <summary>
    /// a record was changed or deleted by someone else before it could be updated
    /// </summary>
    public class SqlRecordHasNotBeenUpdatedException : Exception
    {
        public SqlRecordHasNotBeenUpdatedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// which point of an entity the distance is measured to
    /// </summary>
    [Flags]
    public enum ReferencePointTypes
    {
        /// <summary>
        /// the nearest point of the entity's bounding rectangle
        /// </summary>
        REFERENCE_POINT_QUADRANT = 1,
        /// <summary>
        /// the entity's position
        /// </summary>
        REFERENCE_POINT_CENTER = 2
    }
}
