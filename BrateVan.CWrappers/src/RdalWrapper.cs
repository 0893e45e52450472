/*
 * Bridges managed callers to the native rdal.dll resource store. Each string argument is
 * ASCII-encoded with an appended zero byte and pinned with fixed only while the native call runs,
 * so the native side sees a null-terminated C string. Byte arrays are pinned the same way and
 * passed with a caller-given size. GetResourceNames copies the returned native buffer into a
 * managed array and splits it into names on zero bytes.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using BrateVan.StyleStructs;
using BrateVan.Structs;

namespace BrateVan.CWrappers {
	/// <summary>
	/// Wrapper class for the rdal.dll (the Real Database Abstraction Layer DLL)
	/// </summary>
	public class RdalWrapper{

		#region Imports

		/// <summary>
		/// Mirrors the native return struct in field order, where size counts the bytes at p_data.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
			private struct mem_pt {
			public int size;
			unsafe public byte* p_data;
		}

		[DllImport("rdal.dll", CharSet=CharSet.Ansi)]
		unsafe private static extern int RD_Initialize(byte* rootDir, uint cacheSize);

		[DllImport("rdal.dll", CharSet=CharSet.Ansi)]
		unsafe private static extern mem_pt RD_getResourceNames(byte* resourcePath);

		[DllImport("rdal.dll", CharSet=CharSet.Ansi)]
		unsafe private static extern int RD_addResource(byte* resourceId, byte* binaryData, ulong size);

		[DllImport("rdal.dll", CharSet=CharSet.Ansi)]
		unsafe private static extern mem_pt RD_getResource(byte* resourceId);

		[DllImport("rdal.dll", CharSet=CharSet.Ansi)]
		private static extern int RD_Kill();

		#endregion

		#region Methods

		unsafe public static int AddResource(string resourceId, byte[] binaryData, ulong size){
            System.Text.Encoding AsciiEncoder = System.Text.Encoding.ASCII;
            fixed(Byte *id = AsciiEncoder.GetBytes(resourceId + "\0")){
                fixed(Byte *data = binaryData){
			        return RD_addResource(id, data, size);
                }
            }
		}

		public static int killRDAL(){
			return RD_Kill();
		}

		unsafe public static int initRDAL(string rootDir, uint cacheSize){
            System.Text.Encoding AsciiEncoder = System.Text.Encoding.ASCII;
            fixed(Byte *bytes = AsciiEncoder.GetBytes(rootDir + "\0")){
                // The status is inverted: a nonzero native result returns 0, and a zero result
                // returns 1.
                if(RD_Initialize(bytes, cacheSize) != 0)
                    return 0;
            }
			return 1;
		}

		unsafe public static ArrayList GetResourceNames(string path){
			ArrayList resultSet = new ArrayList();
			
			mem_pt value;
			System.Text.Encoding AsciiEncoder = System.Text.Encoding.ASCII;
			if(path != null){
                fixed(Byte *bytes = AsciiEncoder.GetBytes(path + "\0")){
				    value = RD_getResourceNames(bytes);
                }
			}
			else
				value = RD_getResourceNames(null);

			// A null buffer yields an empty list.
			if(value.p_data == null)
				return resultSet;

			byte[] resultStream = new byte[value.size];
			IntPtr data = new IntPtr(value.p_data);
			Marshal.Copy(data, resultStream, 0, value.size);

			StringBuilder idBuilder = new StringBuilder();
			// Each zero byte ends a name, so bytes a,b,0,c,0 give "ab" and "c". Two zeros in a row
			// add an empty name, and bytes after the last zero are dropped.
			for(int idx = 0; idx < value.size; idx++){
				if(resultStream[idx] == 0){
					resultSet.Add(idBuilder.ToString());
					idBuilder.Remove(0, idBuilder.Length);
				}
				else{
					idBuilder.Insert(idBuilder.Length, (char)resultStream[idx]);
				}
			}

			return resultSet;
		}
		#endregion

	}
}
