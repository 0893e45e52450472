/*
 * Declares cdecl P/Invoke entry points into proj.dll with ANSI strings: pj_init_plus builds a
 * projection handle from a definition string, pj_transform converts coordinate arrays between two
 * handles, copying the results back into them, and pj_free releases a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace BrateVan.CWrappers
{
	public class ProjWrapper
	{
		[DllImport("proj.dll", CharSet=CharSet.Ansi, EntryPoint="pj_init_plus", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr pj_init_plus([MarshalAs(UnmanagedType.LPStr)]string pjstr);

		[DllImport("proj.dll", CharSet=CharSet.Ansi, EntryPoint="pj_transform", CallingConvention=CallingConvention.Cdecl)]
		public static extern int pj_transform(IntPtr src, IntPtr dst, Int32 point_count, Int32 point_offset, [In, Out]double[] x, [In, Out]double[] y, [In, Out]double[] z);
		
		[DllImport("proj.dll", CharSet=CharSet.Ansi, EntryPoint="pj_free", CallingConvention=CallingConvention.Cdecl)]
		public static extern void pj_free(IntPtr projPJ);
	}
}
