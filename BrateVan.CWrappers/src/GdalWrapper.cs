/*
 * Declares P/Invoke bindings to functions of the GDAL raster library in gdal13.dll, plus managed
 * enums and a struct that mirror its C types. Datasets, bands and color tables are passed as raw
 * void pointers, so callers need unsafe code. A typical sequence runs GDALAllRegister once and
 * opens a file with GDALOpen to get a dataset. It then takes a band with GDALGetRasterBand,
 * queries its size, data type, georeferencing or color table, moves pixels with GDALRasterIO, and
 * releases the dataset with GDALClose.
 */
using System;
using System.Runtime.InteropServices;

namespace BrateVan.CWrappers
{
    public class GdalWrapper
    {
        /// <summary>
        /// Registers GDAL's format drivers. GDALOpen cannot recognise any file format until this
        /// has run.
        /// </summary>
        [DllImport("gdal13.dll",CharSet = CharSet.Ansi,ExactSpelling = false,EntryPoint = ("GDALAllRegister"))]
       public static extern void GDALAllRegister();


        /// <summary>
        /// The filename arrives as a raw byte pointer, so CharSet does no marshalling here and the
        /// caller must supply null-terminated bytes. A null return means the open failed.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALOpen"))]
      public static unsafe extern void* GDALOpen(byte* pszFilename,GDALAccess eAccess);

        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetDatasetDriver"))]
       public static unsafe extern void* GDALGetDatasetDriver(void* hDataset);

        /// <summary>
        /// GDAL numbers bands from 1, not 0.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterBand"))]
       public static unsafe extern void* GDALGetRasterBand(void* hDS,int nBandId);

        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterBandXSize"))]
        public static unsafe  extern Int32 GDALGetRasterBandXSize(void* hBand);
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterBandYSize"))]
        public static unsafe extern Int32 GDALGetRasterBandYSize(void* hBand);

        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALClose"))]
        public static unsafe extern void GDALClose(void* hDS);

        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterDataType"))]
        public static unsafe extern GDALDataType GDALGetRasterDataType(void* hBand);

        /// <summary>
        /// padfTransform must point to six doubles, which map pixel and line to georeferenced
        /// coordinates as X = t[0] + col*t[1] + row*t[2] and Y = t[3] + col*t[4] + row*t[5]. For
        /// example, with t = {100, 10, 0, 500, 0, -10}, pixel (2, 3) maps to X = 120, Y = 470.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetGeoTransform"))]
        public static unsafe extern CPLErr GDALGetGeoTransform(void* hDS, double* padfTransform);

        /// <summary>
        /// The returned null-terminated string belongs to the dataset. It must not be freed and is
        /// valid only while the dataset is open.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetProjectionRef"))]
        public static unsafe extern sbyte* GDALGetProjectionRef(void* hDS);

        /// <summary>
        /// Returns null when the band has no color table, so check before calling the entry
        /// functions below.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterColorTable"))]
        public static unsafe extern void* GDALGetRasterColorTable(void* hBand);
        
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetColorEntryCount"))]
        public static unsafe extern int GDALGetColorEntryCount(void* hColorTable);
        
        /// <summary>
        /// Entry index i runs from 0 to GDALGetColorEntryCount minus 1, and the RGB result is
        /// written into the struct passed by pointer.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetColorEntryAsRGB"))]
        public static unsafe extern int GDALGetColorEntryAsRGB(void* hColorTable, int i,GDALColorEntry* hColorEntry);

        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALGetRasterColorInterpretation"))]
        public static unsafe extern GDALColorInterp GDALGetRasterColorInterpretation(void* hBand);

        /// <summary>
        /// Reads or writes an nXSize by nYSize window at (nXOff, nYOff) through pData, which is
        /// laid out as nBufXSize by nBufYSize values of eBufType. GDAL resamples when the window
        /// and buffer sizes differ. Passing 0 for both spacings selects a packed layout, e.g. a
        /// 256x256 GDT_Byte buffer gets pixel spacing 1 and line spacing 256.
        /// </summary>
        [DllImport("gdal13.dll", CharSet = CharSet.Ansi, ExactSpelling = false, EntryPoint = ("GDALRasterIO"))]
        public static unsafe extern CPLErr GDALRasterIO(void* hBand, GDALRWFlag eRWFlag,int nXOff,int nYOff,int nXSize,int nYSize,
            void* pData,int nBufXSize,int nBufYSize,GDALDataType eBufType,int nPixelSpace,int nLineSpace);


        /// <summary>
        /// These enums cross the native boundary as plain integers, so each member's number must
        /// stay equal to its C counterpart.
        /// </summary>
        public enum GDALAccess
        {
            GA_ReadOnly = 0,
            GA_Update = 1
        }
      

        public enum GDALRWFlag
        {
            GF_Read = 0,
            GF_Write = 1
        }

        public enum CPLErr
        {
            CE_None = 0,
            CE_Debug = 1,
            CE_Warning = 2,
            CE_Failure = 3,
            CE_Fatal = 4
        }
        public enum GDALDataType
        {
            GDT_Unknown = 0,
            GDT_Byte = 1,
            GDT_UInt16 = 2,
            GDT_Int16 = 3,
            GDT_UInt32 = 4,
            GDT_Int32 = 5,
            GDT_Float32 = 6,
            GDT_Float64 = 7,
            GDT_CInt16 = 8,
            GDT_CInt32 = 9,
            GDT_CFloat32 = 10,
            GDT_CFloat64 = 11,
            /// <summary>
            /// GDT_TypeCount is a count of the types above, not a data type that can be passed.
            /// </summary>
            GDT_TypeCount = 12
        }
        public enum GDALColorInterp
        {
            GCI_Undefined = 0,
            GCI_GrayIndex = 1,
            GCI_PaletteIndex = 2,
            GCI_RedBand = 3,
            GCI_GreenBand = 4,
            GCI_BlueBand = 5,
            GCI_AlphaBand = 6,
            GCI_HueBand = 7,
            GCI_SaturationBand = 8,
            GCI_LightnessBand = 9,
            GCI_CyanBand = 10,
            GCI_MagentaBand = 11,
            GCI_YellowBand = 12,
            GCI_BlackBand = 13
        }
        /// <summary>
        /// Tells how a color table's entries are to be read: gray, RGB, CMYK or HLS.
        /// </summary>
        public enum GDALPaletteInterp
        {
            GPI_Gray = 0,
            GPI_RGB = 1,
            GPI_CMYK = 2,
            GPI_HLS = 3
        }
      
        /// <summary>
        /// Field order and 16-bit size must match GDAL's layout. After GDALGetColorEntryAsRGB, c1
        /// to c3 are red, green and blue, and c4 is alpha.
        /// </summary>
        public struct GDALColorEntry
        {
            public short c1;
            public short c2;
            public short c3;
            public short c4;
        };
    }
}
