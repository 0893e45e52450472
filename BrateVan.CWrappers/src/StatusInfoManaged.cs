/*
 * Managed result of a wrapper call: an error code, a second code and a description. One
 * constructor copies a native StatusInfo, turning its ANSI description pointer into a string or
 * null; the others set error2 to 0.
 */
using System;
using System.Runtime.InteropServices;
using BrateVan.Structs;

namespace BrateVan.CWrappers
{
	public struct StatusInfoManaged
	{
		public const int RESULT_OK = 200;
		public const int BAD_REGUEST = 400;
		public const int INTERNAL_ERROR = 500;

		public int error;
		public int error2;
		public string description;

		public StatusInfoManaged(StatusInfo st) 
		{
			error = st.error;
			error2 = st.error2;
			unsafe
			{
				if (st.description != null)
				{
					description = Marshal.PtrToStringAnsi((IntPtr)st.description);
				} 
				else
				{
					description = null;
				}
			}
		}

		public StatusInfoManaged(int error)
		{
			this.description = "";
			this.error = error;
			this.error2 = 0;
		}

		public StatusInfoManaged(int error, string description)
		{
			this.description = description;
			this.error = error;
			this.error2 = 0;
		}		
	}
}
