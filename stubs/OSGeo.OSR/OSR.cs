// Stand-in for GDAL's C# bindings of OSR (namespace OSGeo.OSR), which are not served as a package.
// Only the members BrateVan.CWrappers calls; each hands on to the OSR C functions of Debian's libgdal.
using System;
using System.Runtime.InteropServices;

namespace OSGeo.OSR
{
  internal static class Native
  {
    internal const string GDAL = "libgdal.so.32";

    [DllImport(GDAL)] internal static extern IntPtr OSRNewSpatialReference(string wkt);
    [DllImport(GDAL)] internal static extern void OSRDestroySpatialReference(IntPtr srs);
    [DllImport(GDAL)] internal static extern int OSRImportFromWkt(IntPtr srs, ref IntPtr wkt);
    [DllImport(GDAL)] internal static extern int OSRImportFromProj4(IntPtr srs, string proj4);
    [DllImport(GDAL)] internal static extern void OSRSetAxisMappingStrategy(IntPtr srs, int strategy);
    [DllImport(GDAL)] internal static extern IntPtr OCTNewCoordinateTransformation(IntPtr source, IntPtr destination);
    [DllImport(GDAL)] internal static extern void OCTDestroyCoordinateTransformation(IntPtr transformation);
    [DllImport(GDAL)] internal static extern int OCTTransform(IntPtr transformation, int count, ref double x, ref double y, ref double z);
    [DllImport(GDAL)] internal static extern IntPtr CPLGetLastErrorMsg();

    internal const int OAMS_TRADITIONAL_GIS_ORDER = 0;

    internal static ApplicationException LastError(string what) {
      return new ApplicationException(what + ": " + Marshal.PtrToStringAnsi(CPLGetLastErrorMsg()));
    }
  }

  /// <summary>
  /// spatial reference system, with x = longitude / easting and y = latitude / northing
  /// </summary>
  public class SpatialReference : IDisposable
  {
    internal IntPtr handle;

    public SpatialReference(string wkt) {
      handle = Native.OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : wkt);
      if (handle == IntPtr.Zero)
        throw Native.LastError("cannot create spatial reference");
      // Each new SpatialReference here is switched to traditional GIS order, with longitude or
      // easting first. GDAL's own C# SpatialReference, from GDAL 3 on, keeps the
      // authority-compliant axis order unless SetAxisMappingStrategy is called.
      Native.OSRSetAxisMappingStrategy(handle, Native.OAMS_TRADITIONAL_GIS_ORDER);
    }

    public int ImportFromWkt(ref string ppszInput) {
      IntPtr text = Marshal.StringToHGlobalAnsi(ppszInput);
      try {
        IntPtr cursor = text;
        int error = Native.OSRImportFromWkt(handle, ref cursor);
        if (error != 0)
          throw Native.LastError("cannot import WKT");
        ppszInput = Marshal.PtrToStringAnsi(cursor);
        return error;
      } finally {
        Marshal.FreeHGlobal(text);
      }
    }

    public int ImportFromProj4(string proj4) {
      int error = Native.OSRImportFromProj4(handle, proj4);
      if (error != 0)
        throw Native.LastError("cannot import PROJ.4 definition");
      return error;
    }

    public void Dispose() {
      if (handle != IntPtr.Zero)
        Native.OSRDestroySpatialReference(handle);
      handle = IntPtr.Zero;
    }
  }

  /// <summary>
  /// transformation of coordinates between two spatial reference systems
  /// </summary>
  public class CoordinateTransformation : IDisposable
  {
    private IntPtr handle;

    public CoordinateTransformation(SpatialReference source, SpatialReference destination) {
      handle = Native.OCTNewCoordinateTransformation(source.handle, destination.handle);
      if (handle == IntPtr.Zero)
        throw Native.LastError("cannot create coordinate transformation");
    }

    public void TransformPoint(double[] argout, double x, double y, double z) {
      if (Native.OCTTransform(handle, 1, ref x, ref y, ref z) == 0)
        throw Native.LastError("cannot transform point");
      argout[0] = x;
      argout[1] = y;
      argout[2] = z;
    }

    public void Dispose() {
      if (handle != IntPtr.Zero)
        Native.OCTDestroyCoordinateTransformation(handle);
      handle = IntPtr.Zero;
    }
  }
}
