/*
 * Checks the native GIS wrappers through raw pointers: GDAL reads a small ASCII grid, OGR writes a
 * point shapefile and reads it back, and CoordinateTransform and PROJ.4 project one fixed point
 * between lat/long and UTM zone 33. Strings go in as NUL-terminated ASCII bytes pinned with fixed
 * and come back through Marshal.PtrToStringAnsi. The test closes, destroys or frees each native
 * handle it opens.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrateVan.CWrappers;
using Xunit;

namespace BrateVan.Tests
{
  public unsafe class GisTests
  {
    const string Utm33 = "+proj=utm +zone=33 +datum=WGS84 +units=m +no_defs";
    /// <summary>
    /// One point in degrees and its expected UTM zone 33 easting and northing in metres;
    /// comparisons use three decimals, i.e. millimetres.
    /// </summary>
    const double Lon = 16.6068, Lat = 49.1951, Easting = 617063.4656, Northing = 5450387.1286;

    static byte[] Text(string value) {
      // The native calls take C strings, so a terminating NUL is appended; ASCII encoding turns
      // any non-ASCII character of a path into '?'.
      return Encoding.ASCII.GetBytes(value + "\0");
    }

    static string Text(byte* value) {
      return Marshal.PtrToStringAnsi((IntPtr)value);
    }

    [Fact]
    public void GdalReadsRaster() {
      string path = Path.Combine(TestSettings.NewFolder(), "grid.asc");
      // A 3 by 2 grid with its lower-left corner at (100, 200) and cells 10 units wide; data rows
      // run from top to bottom.
      File.WriteAllText(path, "ncols 3\nnrows 2\nxllcorner 100\nyllcorner 200\ncellsize 10\nNODATA_value -9999\n1 2 3\n4 5 6\n");
      // Drivers must be registered before GDALOpen can recognise the file.
      GdalWrapper.GDALAllRegister();
      fixed (byte* name = Text(path)) {
        void* dataset = GdalWrapper.GDALOpen(name, GdalWrapper.GDALAccess.GA_ReadOnly);
        Assert.True(dataset != null);
        void* band = GdalWrapper.GDALGetRasterBand(dataset, 1);
        Assert.Equal(3, GdalWrapper.GDALGetRasterBandXSize(band));
        Assert.Equal(2, GdalWrapper.GDALGetRasterBandYSize(band));
        Assert.Equal(GdalWrapper.GDALDataType.GDT_Int32, GdalWrapper.GDALGetRasterDataType(band));

        double[] transform = new double[6];
        fixed (double* pTransform = transform)
          Assert.Equal(GdalWrapper.CPLErr.CE_None, GdalWrapper.GDALGetGeoTransform(dataset, pTransform));
        // Origin x 100, pixel width 10, no rotation, top edge 200 + 2 rows × 10 = 220, and pixel
        // height -10 because rows go downward.
        Assert.Equal(new double[] { 100, 10, 0, 220, 0, -10 }, transform);

        int[] block = new int[4];
        // Reads a 2 by 2 window starting at column 1, row 0 into a 2 by 2 buffer, so it gets the
        // last two columns of both rows: 2, 3, 5, 6.
        fixed (int* pBlock = block)
          Assert.Equal(GdalWrapper.CPLErr.CE_None, GdalWrapper.GDALRasterIO(band, GdalWrapper.GDALRWFlag.GF_Read, 1, 0, 2, 2,
            pBlock, 2, 2, GdalWrapper.GDALDataType.GDT_Int32, 0, 0));
        Assert.Equal(new[] { 2, 3, 5, 6 }, block);
        GdalWrapper.GDALClose(dataset);
      }
    }

    [Fact]
    public void OgrWritesAndReadsPointLayer() {
      string path = Path.Combine(TestSettings.NewFolder(), "points.shp");
      double[,] points = { { 16.5, 49.2 }, { 14.4, 50.1 } };
      OgrWrapper.OGRRegisterAll();
      void* driver = null;
      // Drivers are scanned by index until the name matches; a null candidate means the list ended
      // without a shapefile driver, which fails the test.
      for (int i = 0; driver == null; i++) {
        void* candidate = OgrWrapper.OGRGetDriver(i);
        Assert.True(candidate != null, "no ESRI Shapefile driver");
        if (Text(OgrWrapper.OGR_Dr_GetName(candidate)) == "ESRI Shapefile") driver = candidate;
      }

      fixed (byte* name = Text(path), layerName = Text("points")) {
        void* dataSource = OgrWrapper.OGR_Dr_CreateDataSource(driver, name, null);
        // On failure the message from CPLGetLastErrorMsg becomes the assertion text.
        Assert.True(dataSource != null, Text(OgrWrapper.CPLGetLastErrorMsg()));
        void* layer = OgrWrapper.OGR_DS_CreateLayer(dataSource, layerName, null, OgrWrapper.OGRwkbGeometryType.wkbPoint, null);
        for (int i = 0; i < points.GetLength(0); i++) {
          void* feature = OgrWrapper.OGR_F_Create(OgrWrapper.OGR_L_GetLayerDefn(layer));
          void* point = OgrWrapper.OGR_G_CreateGeometry(OgrWrapper.OGRwkbGeometryType.wkbPoint);
          OgrWrapper.OGR_G_SetPoint(point, 0, points[i, 0], points[i, 1], 0);
          Assert.Equal(0, OgrWrapper.OGR_F_SetGeometry(feature, point));
          Assert.Equal(0, OgrWrapper.OGR_L_CreateFeature(layer, feature));
          // The caller keeps ownership of a feature after OGR_L_CreateFeature, so each one is
          // destroyed once written.
          OgrWrapper.OGR_F_Destroy(feature);
        }
        // Destroying the data source writes and closes the shapefile, which must happen before it
        // is reopened.
        OgrWrapper.OGR_DS_Destroy(dataSource);

        // Reopened with update 0, i.e. read-only.
        dataSource = OgrWrapper.OGROpen(name, 0, null);
        Assert.Equal(1, OgrWrapper.OGR_DS_GetLayerCount(dataSource));
        layer = OgrWrapper.OGR_DS_GetLayer(dataSource, 0);
        OgrWrapper.OGR_L_ResetReading(layer);
        for (int i = 0; i < points.GetLength(0); i++) {
          void* feature = OgrWrapper.OGR_L_GetNextFeature(layer);
          void* geometry = OgrWrapper.OGR_F_GetGeometryRef(feature);
          double x, y, z;
          OgrWrapper.OGR_G_GetPoint(geometry, 0, &x, &y, &z);
          Assert.Equal(points[i, 0], x);
          Assert.Equal(points[i, 1], y);
          // a shapefile without fields gets the feature id as its field
          Assert.Equal(1, OgrWrapper.OGR_F_GetFieldCount(feature));
          Assert.Equal("FID", Text(OgrWrapper.OGR_Fld_GetNameRef(OgrWrapper.OGR_F_GetFieldDefnRef(feature, 0))));
          // Feature ids start at 0 and follow insertion order, so the i-th point has FID i both as
          // its field and as its id.
          Assert.Equal(i, OgrWrapper.OGR_F_GetFieldAsInteger(feature, 0));
          Assert.Equal((long)i, OgrWrapper.OGR_F_GetFID(feature));
          OgrWrapper.OGR_F_Destroy(feature);
        }
        // Null after the last feature shows that no extra features were written.
        Assert.True(OgrWrapper.OGR_L_GetNextFeature(layer) == null);
        OgrWrapper.OGR_DS_Destroy(dataSource);
      }
    }

    [Fact]
    public void CoordinateTransformProjectsToMetres() {
      // The asserts expect twice the UTM values, so the third argument scales the output; with no
      // source file the input is read as WGS 84 degrees, matching the .prj case below at scale 1.
      using (CoordinateTransform transform = CoordinateTransform.CreateSuitableTransformation(Utm33, null, 2)) {
        double x = Lon, y = Lat;
        transform.TransformPoint(ref x, ref y);
        Assert.Equal(2 * Easting, x, 3);
        Assert.Equal(2 * Northing, y, 3);
      }

      string wkt = Path.Combine(TestSettings.NewFolder(), "wgs84.prj");
      File.WriteAllText(wkt, "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");
      using (CoordinateTransform transform = CoordinateTransform.CreateSuitableTransformation(Utm33, wkt, 1)) {
        double x = Lon, y = Lat;
        transform.TransformPoint(ref x, ref y);
        Assert.Equal(Easting, x, 3);
        Assert.Equal(Northing, y, 3);
      }
      // A missing spatial reference file raises FileNotFoundException.
      Assert.Throws<FileNotFoundException>(() => CoordinateTransform.LoadSpatialReferenceFromFile(wkt + ".missing"));
    }

    [Fact]
    public void ProjTransformsBetweenDefinitions() {
      IntPtr latLong = ProjWrapper.pj_init_plus("+proj=latlong +datum=WGS84");
      IntPtr utm = ProjWrapper.pj_init_plus(Utm33);
      Assert.NotEqual(IntPtr.Zero, latLong);
      Assert.NotEqual(IntPtr.Zero, utm);
      // pj_init_plus returns a zero pointer for a definition it cannot parse.
      Assert.Equal(IntPtr.Zero, ProjWrapper.pj_init_plus("+proj=nonsense"));

      // PROJ.4 lat/long works in radians, so degrees are converted; each array holds one point
      // (count 1, offset 1) that is transformed in place, with no z.
      double[] x = { Lon * Math.PI / 180 }, y = { Lat * Math.PI / 180 };
      Assert.Equal(0, ProjWrapper.pj_transform(latLong, utm, 1, 1, x, y, null));
      Assert.Equal(Easting, x[0], 3);
      Assert.Equal(Northing, y[0], 3);

      // Transforming back recovers the degrees to nine decimals.
      Assert.Equal(0, ProjWrapper.pj_transform(utm, latLong, 1, 1, x, y, null));
      Assert.Equal(Lon, x[0] * 180 / Math.PI, 9);
      Assert.Equal(Lat, y[0] * 180 / Math.PI, 9);

      // "+init=" read as PROJ.4 read it; lat/long with a datum shift in radians too (Prague, WGS 84 to Bessel)
      IntPtr wgs84 = ProjWrapper.pj_init_plus("+init=epsg:4326");
      IntPtr bessel = ProjWrapper.pj_init_plus("+proj=latlong +ellps=bessel +towgs84=589,76,480,0,0,0,0");
      x[0] = 14.421 * Math.PI / 180;
      y[0] = 50.087 * Math.PI / 180;
      Assert.Equal(0, ProjWrapper.pj_transform(wgs84, bessel, 1, 1, x, y, null));
      Assert.Equal(14.4220213, x[0] * 180 / Math.PI, 7);
      Assert.Equal(50.0877067, y[0] * 180 / Math.PI, 7);
      Assert.Equal(0, ProjWrapper.pj_transform(bessel, wgs84, 1, 1, x, y, null));
      Assert.Equal(14.421, x[0] * 180 / Math.PI, 7);
      Assert.Equal(50.087, y[0] * 180 / Math.PI, 7);
      // Each projection handle is freed once.
      ProjWrapper.pj_free(utm);
      ProjWrapper.pj_free(latLong);
      ProjWrapper.pj_free(bessel);
      ProjWrapper.pj_free(wgs84);
    }
  }
}
