/*
 * Byte-packed native record pairing an id count with an id array pointer.
 */
using System.Runtime.InteropServices;

namespace BrateVan.CWrappers
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GraphComponent
	{
		public uint count;
		public unsafe uint* ids;
	}
}
