using System.Runtime.InteropServices;

namespace BrateVan.CWrappers
{
    /// <summary>
    /// information about state of external library, last operation etc
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StatusInfo
    {
        /// <summary>
        /// With Pack = 1 the fields must match the native order exactly; the size is 12 bytes in a
        /// 32-bit process and 16 in a 64-bit one.
        /// </summary>
        public int error;
        /// <summary>
        /// some extra error information (from external libraries)
        /// </summary>
        public int error2;
        /// <summary>
        /// text description of the error
        /// </summary>
        public unsafe char* description;
    }
}
