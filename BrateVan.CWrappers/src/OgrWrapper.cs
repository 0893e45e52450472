/*
 * Declares P/Invoke entry points into the GDAL/OGR C API and mirrors the native enums and structs
 * they exchange. Every handle is an untyped void* and every string is a byte pointer, so callers
 * work in unsafe code, pass null-terminated ANSI bytes and copy returned strings out of native
 * memory themselves. Reading goes from OGRRegisterAll and OGROpen through layers and features down
 * to geometries and fields. Writing goes from a driver to a data source, then a layer, feature and
 * geometry, and ends with sync and destroy.
 */
using System;
using System.Runtime.InteropServices;

namespace BrateVan.CWrappers {
	public class OgrWrapper {
		/// <summary>
		/// Registers all OGR drivers; it has to run before OGROpen or OGRGetDriver can find any
		/// driver.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGRRegisterAll", CharSet = CharSet.Ansi)]
		public static extern int OGRRegisterAll();

		/// <summary>
		/// pszName must point to a null-terminated ANSI path; bUpdate is 0 for read-only access and
		/// nonzero for update. A null return means no driver could open the source.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGROpen", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGROpen(byte* pszName, int bUpdate, void* pahDriverList);

		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_GetLayer", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_DS_GetLayer(void* hDS, int iLayer);

		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_GetName", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* OGR_DS_GetName(void* hDS);

		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_GetLayerCount", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_DS_GetLayerCount(void* hDS);

		[DllImport("gdal13.dll", EntryPoint = "OGR_L_GetFeature", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_L_GetFeature(void* hLayer, int nFeatureId);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_Destroy", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_F_Destroy(void* hFeat);

		[DllImport("gdal13.dll", EntryPoint = "OGR_L_ResetReading", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_L_ResetReading(void* hLayer);


		/// <summary>
		/// Returns the layer's next feature, or null once the layer is exhausted;
		/// OGR_L_ResetReading restarts the sequence. Each returned feature is owned by the caller
		/// and released with OGR_F_Destroy.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_L_GetNextFeature", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_L_GetNextFeature(void* hLayer);

		/// <summary>
		/// The geometry returned here stays owned by the feature, so it must not be used after the
		/// feature is destroyed.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetGeometryRef", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_F_GetGeometryRef(void* hFeat);

		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetGeometryType", CharSet = CharSet.Ansi)]
		public static unsafe extern OGRwkbGeometryType OGR_G_GetGeometryType(void* hGeom);


		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetPointCount", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_G_GetPointCount(void* hGeom);

		[DllImport("gdal13.dll", EntryPoint = "OGR_L_GetLayerDefn", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_L_GetLayerDefn(void* hL);

		/// <summary>
		/// Writes the coordinates of vertex i, counted from 0 up to OGR_G_GetPointCount minus one,
		/// through the three pointers; each must point at a writable double.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetPoint", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_G_GetPoint(void* hGeom, int i, double* pdfX, double* pdfY, double* pdfZ);

		/// <summary>
		/// papszOptions is a null-terminated array of byte strings, or null for no options;
		/// OGR_Dr_CreateDataSource takes its options the same way.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_CreateLayer", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_DS_CreateLayer(void* hDS, byte* pszName, void* hSpatialRef, OGRwkbGeometryType eType, Byte** papszOptions);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetRawFieldRef", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_F_GetRawFieldRef(void* hFeat, int iField);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldCount", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_F_GetFieldCount(void* hFeat);

		/// <summary>
		/// The returned string lives in native memory and should be copied into a managed string
		/// before the feature is destroyed or the call is repeated.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsString", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* OGR_F_GetFieldAsString(void* hFeat, int iField);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetStyleString", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* OGR_F_GetStyleString(void* hFeat);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldDefnRef", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_F_GetFieldDefnRef(void* hFeat, int i);

		[DllImport("gdal13.dll", EntryPoint = "OGR_Fld_GetNameRef", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* OGR_Fld_GetNameRef(void* hDefn);

		[DllImport("gdal13.dll", EntryPoint = "OGR_Fld_GetType", CharSet = CharSet.Ansi)]
		public static unsafe extern OGRFieldType OGR_Fld_GetType(void* hDefn);

		[DllImport("gdal13.dll", EntryPoint = "OGR_Dr_GetName", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* OGR_Dr_GetName(void* hDriver);

		[DllImport("gdal13.dll", EntryPoint = "OGR_Dr_CreateDataSource", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_Dr_CreateDataSource(void* hDriver, byte* pszName, Byte** papszOptions);

		[DllImport("gdal13.dll", EntryPoint = "OGRGetDriver", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGRGetDriver(int i);

		[DllImport("gdal13.dll", EntryPoint = "OGR_Dr_TestCapability", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_Dr_TestCapability(void* hDriver, byte* pszCap);

		/// <summary>
		/// The layer stores a copy of the feature, so the caller still destroys its own feature; a
		/// return of 0 means success.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_L_CreateFeature", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_L_CreateFeature(void* hLayer, void* hFeat);

		[DllImport("gdal13.dll", EntryPoint = "OGR_FD_Create", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_FD_Create(byte* pszName);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_Create", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_F_Create(void* hDefn);

		/// <summary>
		/// The geometry is copied into the feature, and the caller keeps ownership of the handle it
		/// passed.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_F_SetGeometry", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_F_SetGeometry(void* hFeat, void* hGeom);

		[DllImport("gdal13.dll", EntryPoint = "OGR_G_CreateGeometry", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_G_CreateGeometry(OGRwkbGeometryType eGeometryType);

		[DllImport("gdal13.dll", EntryPoint = "OGR_FD_GetFieldCount", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_FD_GetFieldCount(void* hFeatDef);

		[DllImport("gdal13.dll", EntryPoint = "OGR_FD_GetFieldDefn", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_FD_GetFieldDefn(void* hFeatDef, int i);

		[DllImport("gdal13.dll", EntryPoint = "OGR_G_SetPoint", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_G_SetPoint(void* hGeom, int i, double dfX, double dfY, double dfZ);

		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_SyncToDisk", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_DS_SyncToDisk(void* OGRDataSourceH);

		/// <summary>
		/// Closes and frees the data source; layer handles obtained from it are no longer valid
		/// afterwards.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_DS_Destroy", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_DS_Destroy(void* OGRDataSourceH);

		[DllImport("gdal13.dll", EntryPoint = "OGR_FD_SetGeomType", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_FD_SetGeomType(void* hDefn, OGRwkbGeometryType eType);
		[DllImport("gdal13.dll", EntryPoint = "OGR_FD_Destroy", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_FD_Destroy(void* OGRFeatureDefnH);


		/// <summary>
		/// Returns the text of the most recent error raised inside the native library, as a
		/// null-terminated ANSI string owned by that library.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "CPLGetLastErrorMsg", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte* CPLGetLastErrorMsg();


		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetGeometryCount", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_G_GetGeometryCount(void* hGeom);

		/// <summary>
		/// Sub-geometries, such as the rings of a polygon or the members of a collection, are
		/// indexed from 0 to OGR_G_GetGeometryCount minus one, and each returned reference belongs
		/// to its parent geometry.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetGeometryRef", CharSet = CharSet.Ansi)]
		public static unsafe extern void* OGR_G_GetGeometryRef(void* hGeom, int iSubGeom);

		/// <summary>
		/// Fills an OGREnvelope supplied by the caller, so that struct's field order must match the
		/// native layout.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetEnvelope", CharSet = CharSet.Ansi)]
		public static unsafe extern void OGR_G_GetEnvelope(void* hGeom, OGREnvelope* psEnvelope);

		[DllImport("gdal13.dll", EntryPoint = "OGR_G_GetArea", CharSet = CharSet.Ansi)]
		public static unsafe extern double OGR_G_GetArea(void* hGeom);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFID", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_F_GetFID(void* hFeat);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsInteger", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_F_GetFieldAsInteger(void* hFeat, int i);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsDouble", CharSet = CharSet.Ansi)]
		public static unsafe extern double OGR_F_GetFieldAsDouble(void* hFeat, int i);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_IsFieldSet", CharSet = CharSet.Ansi)]
		public static unsafe extern int OGR_F_IsFieldSet(void* hFeat, int iField);

		/// <summary>
		/// The number of elements is written through pnCount, and the returned array stays owned by
		/// the feature.
		/// </summary>
		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsIntegerList", CharSet = CharSet.Ansi)]
		public static unsafe extern int* OGR_F_GetFieldAsIntegerList(void* hFeat, int iField, int* pnCount);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsDoubleList", CharSet = CharSet.Ansi)]
		public static unsafe extern double* OGR_F_GetFieldAsDoubleList(void* hFeat, int iField, int* pnCount);

		[DllImport("gdal13.dll", EntryPoint = "OGR_F_GetFieldAsStringList", CharSet = CharSet.Ansi)]
		public static unsafe extern Byte** OGR_F_GetFieldAsStringList(void* hFeat, int iField);



		/// <summary>
		/// Mirrors the native field definition by position, so the members must keep this order and
		/// these sizes to line up.
		/// </summary>
		public unsafe struct OGRFieldDefn {
			public char* pszName;
			public OGRFieldType eType;
			public OGRJustification eJustify;
			public int nWidth;
			public int nPrecision;
			public void* uDefault;
		}

		public enum OGRJustification : int {
			OJUndefined	= 0,
			OJLeft = 1,
			OJRight = 2
		}

		/// <summary>
		/// The values must match the native numbering, because OGR_Fld_GetType returns them
		/// directly as this enum.
		/// </summary>
		public enum OGRFieldType : int {
			OFTInteger = 0,
			OFTIntegerList = 1,
			OFTReal = 2,
			OFTRealList = 3,
			OFTString = 4,
			OFTStringList = 5,
			OFTWideString = 6,
			OFTWideStringList = 7,
			OFTBinary = 8
		}

		/// <summary>
		/// Backed by uint because the 2.5D variants set the high bit: wkbPoint25D, 0x80000001, is
		/// wkbPoint (1) plus 0x80000000, which is beyond the range of int.
		/// </summary>
		public enum OGRwkbGeometryType : uint {
			wkbUnknown = 0,
			wkbPoint = 1,
			wkbLineString = 2,
			wkbPolygon = 3,
			wkbMultiPoint = 4,
			wkbMultiLineString = 5,
			wkbMultiPolygon = 6,
			wkbGeometryCollection = 7,
			wkbNone = 100,
			wkbLinearRing = 101,
			wkbPoint25D = 0x80000001, 
			wkbLineString25D = 0x80000002, 
			wkbPolygon25D = 0x80000003, 
			wkbMultiPoint25D = 0x80000004,
			wkbMultiLineString25D =0x80000005, 
			wkbMultiPolygon25D = 0x80000006,
			wkbGeometryCollection25D = 0x80000007
		} 

		public struct PointD {
			public double X;
			public double Y;
			public double Z;
		}
		/// <summary>
		/// The field order MinX, MaxX, MinY, MaxY matches the native envelope; reordering the
		/// fields would scramble the values that OGR_G_GetEnvelope fills.
		/// </summary>
		public struct OGREnvelope {
			public double MinX;
			public double MaxX;
			public double MinY;
			public double MaxY;
		}
	}
}
