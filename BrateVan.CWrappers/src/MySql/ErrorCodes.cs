/*
 * Groups numeric error codes as unsigned constants for comparison, several of them matching MySQL
 * server error numbers such as deadlock and too many connections.
 */
namespace BrateVan.CWrappers.MySql
{
    public class ErrorCodes
    {
        public const uint ER_INVALID_QUERY = 501;
        public const uint ER_ROW_IS_REFERENCED_2 = 1451;
        public const uint ER_NO_REFERENCED_ROW_2 = 1452;
        public const uint ER_LOCK_DEADLOCK = 1213;

        public const uint ER_CON_COUNT_ERROR = 1040;
        public const uint ER_OUT_OF_RESOURCES = 1041;
    }
}
