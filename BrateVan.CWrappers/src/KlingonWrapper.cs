/*
 * Wraps the native rendering library klingon.dll. The constructor initialises the library and sets
 * a default render mode, and finalize calls its counterpart shutdown routine. The
 * drawMapToGraphics overloads pin serialized map data and style bytes, optionally set a background
 * color, and draw onto a device context, turning a non-OK native status into an exception.
 * drawMapToBmp draws to a native bitmap handle instead, substituting placeholder inputs when data
 * is empty, and removeOverlappedTexts passes the same kind of data to the native overlap routine.
 * The protected Kl helpers convert native status results for the style table into ResultInfo
 * values with error text.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;

using BrateVan.Structs;
using BrateVan.StyleStructs;

namespace BrateVan.CWrappers
{
    public class KlingonWrapper
    {
        /// <summary>
        /// KlingonBorn and KlingonKill are called by the constructor and by finalize respectively.
        /// </summary>
        [DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity]
        protected static extern StatusInfo KlingonBorn();
        [DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity]
        protected static extern StatusInfo KlingonKill();

        [DllImport("klingon.dll", ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity]
        protected unsafe static extern StatusInfo DrawMapToImage(byte* grf_data, double pixel_ratio, UInt32 entity_count, byte* style, int styles_cnt, UInt32 x_size, UInt32 y_size, UInt32* size, IntPtr result, int in_ptr, byte* abort, byte bg_red, byte bg_green, byte bg_blue, byte renderMode);
        [DllImport("klingon.dll", ExactSpelling = true, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity]
        protected unsafe static extern StatusInfo DrawMapToHandle(byte* grf_data, double pixel_ratio, UInt32 entity_count, byte* style, int styles_cnt, UInt32 xSize, UInt32 ySize, IntPtr hdc, double angle, int in_ptr, byte* abort, byte renderMode);
        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo DrawEntityToHandle(byte* entita, byte* styl, int count, IntPtr handle, byte renderMode);
        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo DrawEntityToBmp(byte* entita, byte* styl, int count, UInt32 x_size, UInt32 y_size, Int32* hbmp, byte bg_red, byte bg_green, byte bg_blue, byte renderMode);
        /// <summary>
        /// StdCall is stated explicitly here, and the resulting bitmap handle comes back through
        /// the out parameter rather than the status.
        /// </summary>
        [DllImport("klingon.dll",ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi), SuppressUnmanagedCodeSecurity]
        protected unsafe static extern StatusInfo DrawMapToBmp(byte* grf_data, double pixel_ratio, UInt32 entity_count, byte* style, int styles_cnt, UInt32 x_size, UInt32 y_size, out IntPtr hBmp, int in_ptr, byte* stop, byte bg_red, byte bg_green, byte bg_blue, byte renderMode);

        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo DrawEntityToImage(byte* grf_data, byte* style, int styles_cnt, UInt32 x_size, UInt32 y_size, byte* img_buff, byte bg_red, byte bg_green, byte bg_blue, byte renderMode);

        [DllImport("klingon.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        protected static extern StatusInfo SetBGColor(byte red, byte green, byte blue);
        [DllImport("klingon.dll",CharSet = CharSet.Ansi)]
        protected static extern StatusInfo remAllStyles();
        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected static extern StatusInfo remStyle(int style_id);

        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        public static extern void FreeHBmp(IntPtr hbmp);

        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo addStyle(int styles_cnt, byte* styles);

        [DllImport("klingon.dll", CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo placeText(int* line, UInt32 nodeCount, byte* style, byte* text, short text_length, int len_start, void* text_t, double pixelRatio);[DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi)]
        protected static extern StatusInfo SetRenderMode(byte mode);

        [DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo overlapLineText(byte* grf_data, double pixel_ratio, uint entity_count, byte* style, int styles_cnt, int board_width, int board_height, float board_ratio, float coeficient, int in_ptr, byte* abort);

        [DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi)]
        protected unsafe static extern StatusInfo DrawEntityRaw(byte* grf_data, double pixel_ratio, Int32* raw_data, UInt32* width, UInt32* height);

       [DllImport("klingon.dll",ExactSpelling = true, CharSet = CharSet.Ansi)]
 protected static extern StatusInfo FreePtr(IntPtr ptr);

         /// <summary>
         /// These values are passed unchanged as the renderMode byte to SetRenderMode and to the
         /// native draw calls; none of them is zero.
         /// </summary>
         public const byte RENDER_NONE = 1;
        public const byte RENDER_SPEED = 2;
        public const byte RENDER_DEFAULT = 3;
        public const byte RENDER_QUALITY = 4;

        /// <summary>
        /// Cached copy of the last mode sent to SetRenderMode. The getter reads only this field and
        /// never queries the native side.
        /// </summary>
        private byte currentRenderMode;

        public byte renderMode
        {
            get { return currentRenderMode; }
            // The field is assigned before the native call, and the returned StatusInfo is not
            // examined.
            set { currentRenderMode = value; SetRenderMode(value); }

        }

        /// <summary>
        /// Initialises the native library first, then assigns RENDER_DEFAULT through the property
        /// so the cached field and the native setting start out equal. KlingonBorn's status is not
        /// examined.
        /// </summary>
        public KlingonWrapper()
        {
            KlingonBorn();
            renderMode = KlingonWrapper.RENDER_DEFAULT;
        }


        /// <summary>
        /// The shorter overloads fill in defaults, rotation 0 and inArrayOfPointers true, then
        /// delegate to the full Graphics-based overload.
        /// </summary>
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, Graphics g, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, g, 0, true, pAbort, stylesData, styleCount, renderMode, bgColor);
        }
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, Graphics g, bool inArrayOfPointers, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, g, 0, inArrayOfPointers, pAbort, stylesData, styleCount, renderMode, bgColor);
        }
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, Graphics g, double rotationAngle, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, g, rotationAngle, true, pAbort, stylesData, styleCount, renderMode, bgColor);
        }
        /// <summary>
        /// Full Graphics-based version. It acquires the device context from g itself, so g must not
        /// be in use elsewhere during the call.
        /// </summary>
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, Graphics g, double rotationAngle, bool inArrayOfPointers, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            try
            {
                // Null or empty data or style arrays return a default StatusInfoManaged without
                // any native call. The fixed statement below also needs element 0 to exist.
                if (graphicsData == null || graphicsData.Length < 1 || stylesData == null || stylesData.Length < 1)
                    return new StatusInfoManaged();

               
                // A background is applied only for exactly four bytes. Index 0 is skipped and
                // indices 1 to 3 go to SetBGColor as red, green and blue, e.g. {255, 0, 128, 255}
                // gives red 0, green 128, blue 255. Any other length leaves the native background
                // as it was.
                if (bgColor != null && bgColor.Length ==4)
                {
                    
                    StatusInfoManaged setColor =   new StatusInfoManaged(SetBGColor(bgColor[1],bgColor[2],bgColor[3]));
                    if (setColor.error != ResultInfo.RESULT_OK)
                        throw new Exception(setColor.description);
                }
                // Pins both arrays so the garbage collector cannot move them while native code
                // reads through the pointers. The pointers are valid only inside this block.
                fixed (byte* pin = &graphicsData[0], pinr = &stylesData[0])
                {
                    // The native side takes an int flag rather than a bool: 1 for true, 0 for
                    // false.
                    int ptrEnabled = 0;
                    if (inArrayOfPointers)
                        ptrEnabled = 1;
                    // While the HDC is held, the Graphics object cannot be used for other drawing.
                    // That is why both the error branch and the success path call ReleaseHdc
                    // before leaving.
                    IntPtr hdc = g.GetHdc();
                    if (hdc == IntPtr.Zero)
                    {
                        throw new Exception("no hdc");
                    }

                    StatusInfoManaged retVal =
                        new StatusInfoManaged(DrawMapToHandle(pin, pixelRatio, entityCount, pinr, (Int32)styleCount, xSize, ySize, hdc, rotationAngle, ptrEnabled, pAbort, renderMode));

                        
                    if (retVal.error != ResultInfo.RESULT_OK)
                    {
                        g.ReleaseHdc(hdc);
                        throw new Exception(retVal.description);
                    }
                    g.ReleaseHdc(hdc);
                    return retVal;
                }

                 
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The IntPtr overloads apply the same defaults but draw onto a device context handle
        /// supplied by the caller, who keeps ownership of it.
        /// </summary>
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, IntPtr hDc, double rotationAngle, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, hDc, rotationAngle, true, pAbort, stylesData, styleCount, renderMode, bgColor);

        }
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, IntPtr hDc, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, hDc, 0, true, pAbort, stylesData, styleCount, renderMode, bgColor);
        }
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, IntPtr hDc, bool inArrayOfPointers, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            return drawMapToGraphics(graphicsData, entityCount, pixelRatio, xSize, ySize, hDc, 0, inArrayOfPointers, pAbort, stylesData, styleCount, renderMode, bgColor);
        }
        /// <summary>
        /// Mirrors the Graphics version without GetHdc or ReleaseHdc. hDc is passed to
        /// DrawMapToHandle as given, with no zero check.
        /// </summary>
        public unsafe StatusInfoManaged drawMapToGraphics(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, IntPtr hDc, double rotationAngle, bool inArrayOfPointers, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            try
            {

                if (graphicsData == null || graphicsData.Length < 1 || stylesData == null || stylesData.Length < 1)
                    return new StatusInfoManaged();
            
             

                if (bgColor != null && bgColor.Length == 4)
                {

                    StatusInfoManaged setColor = new StatusInfoManaged(SetBGColor(bgColor[1], bgColor[2], bgColor[3]));
                    if (setColor.error != ResultInfo.RESULT_OK)
                        throw new Exception(setColor.description);
                }
                    

                fixed (byte* pin = &graphicsData[0], pinr = &stylesData[0])
                {
                    
                    int ptrEnabled = 0;
                    if (inArrayOfPointers)
                        ptrEnabled = 1;

                    StatusInfoManaged retVal =
                        new StatusInfoManaged(DrawMapToHandle(pin, pixelRatio, entityCount, pinr, (Int32)styleCount, xSize, ySize, hDc, rotationAngle, ptrEnabled, pAbort, renderMode));


                    if (retVal.error != ResultInfo.RESULT_OK)
                    {
                        throw new Exception(retVal.description);
                    }
                    return retVal;
                }


            }
            catch (Exception e)
            {
                throw e;
            }
        }



        /// <summary>
        /// Unlike drawMapToGraphics, empty inputs do not end the call early. Placeholder data and a
        /// placeholder style are substituted so that the native call always runs.
        /// </summary>
        public unsafe IntPtr drawMapToBmp(byte[] graphicsData, uint entityCount, double pixelRatio, uint xSize, uint ySize, byte in_ptr, byte* pAbort, byte[] stylesData, uint styleCount, byte renderMode, byte[] bgColor)
        {
            try
            {
                // A one-byte zero array gives fixed a valid element to pin; entityCount is passed
                // through unchanged.
                if (graphicsData == null || graphicsData.Length < 1)
                    graphicsData = new byte[1];
                // A single LineStyle with styleID uint.MaxValue is serialized with ToBytes, and
                // styleCount is forced to 1 to match it.
                if (stylesData == null || stylesData.Length < 1 || styleCount < 1)
                {
                   LineStyle styleEmpty = new LineStyle();
                    styleEmpty.styleID = uint.MaxValue;
                   stylesData = styleEmpty.ToBytes();
                    styleCount = 1;
                
                }
                // A missing or short color defaults to four 255 bytes, so indices 1 to 3 give
                // white (255, 255, 255).
                if (bgColor == null || bgColor.Length < 4)
                    bgColor = new byte[] { 255, 255, 255, 255 };
               IntPtr hBmp;
                fixed (byte* pin = &graphicsData[0], pinr = &stylesData[0])
                {
                    // The in_ptr byte is widened to the native int parameter.
                    StatusInfoManaged retVal = new StatusInfoManaged(DrawMapToBmp(pin, pixelRatio, entityCount, pinr, (Int32)styleCount, xSize, ySize, out hBmp, in_ptr, pAbort, bgColor[1],bgColor[2],bgColor[3],renderMode));
                    // Status 205 is accepted alongside RESULT_OK, so hBmp is returned for it as
                    // well. Any other status writes its description to the console and returns
                    // IntPtr.Zero instead of throwing.
                    if (retVal.error != ResultInfo.RESULT_OK && retVal.error != 205)
                    {
                        Console.WriteLine(retVal.description);
                        return IntPtr.Zero;
                    }
                }
                return hBmp;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally { }
        }


        /// <summary>
        /// Defaults in_ptr to 1, the same value the draw overloads pass when inArrayOfPointers is
        /// true.
        /// </summary>
        public unsafe StatusInfoManaged removeOverlappedTexts(byte[] graphicsData, uint entityCount, byte[] stylesData, uint styleCount, double pixelRatio, int boardWidth, int boardHeight, float boardRatio, float coeficient, byte* pAbort)
        {
            return removeOverlappedTexts(graphicsData, entityCount, stylesData, styleCount, pixelRatio, boardWidth, boardHeight, boardRatio, coeficient, pAbort, 1);
        }
        /// <summary>
        /// Null or empty inputs return RESULT_OK without any native call. A native status,
        /// including a failure, is wrapped and returned rather than thrown.
        /// </summary>
        public unsafe StatusInfoManaged removeOverlappedTexts(byte[] graphicsData, uint entityCount, byte[] stylesData, uint styleCount, double pixelRatio, int boardWidth, int boardHeight, float boardRatio, float coeficient, byte* pAbort, byte in_ptr)
        {
            try
            {
                if (graphicsData == null || graphicsData.Length < 1)
                    return new StatusInfoManaged(ResultInfo.RESULT_OK);//have no possibility to return other RET
                if (stylesData == null || stylesData.Length < 1 || styleCount < 1)
                    return new StatusInfoManaged(ResultInfo.RESULT_OK);

 
                
                fixed (byte* pin = &graphicsData[0], pinr = &stylesData[0])
                {
                    StatusInfo retVal =
                        overlapLineText(pin, pixelRatio, entityCount, pinr, (Int32)styleCount, boardWidth, boardHeight, boardRatio, coeficient, in_ptr,pAbort);

                    return new StatusInfoManaged(retVal);

                }

            }
            catch (Exception e)
            {
                throw e;
            }
           
        }

        #region style function
        //very low level
        protected unsafe static ResultInfo KlAddStyle(int style_cnt, byte[] styles)
        {
            // Copies the native error code into resultCode every time. errorDescription is filled
            // only on failure, by reading the native description as the address of an ANSI C
            // string.
            ResultInfo ret = new ResultInfo();

            StatusInfo stRet;
            // Pinning the array itself, rather than &styles[0], gives a null pointer instead of an
            // exception for a null or empty array.
            fixed (byte* pstyle = styles)
                stRet = addStyle(style_cnt, pstyle);
            if (stRet.error != ResultInfo.RESULT_OK)
            {
                // description is an integer address from the native struct. It is wrapped in an
                // IntPtr and read up to its terminating null.
                string err = Marshal.PtrToStringAnsi(new System.IntPtr(stRet.description));
                ret.errorDescription = err;

            }

            ret.resultCode = stRet.error;
            return ret;
        }
        //very low level

        protected unsafe static ResultInfo KlRemStyle(int style_id)
        {
            // Same conversion as KlAddStyle, applied to removing a single style id.
            ResultInfo ret = new ResultInfo();
            StatusInfo retVal = remStyle(style_id);
            if (retVal.error != ResultInfo.RESULT_OK)
            {
                string err = Marshal.PtrToStringAnsi(new System.IntPtr(retVal.description));
                ret.errorDescription = err;
            }
            ret.resultCode = retVal.error;
            return ret;

        }

        protected unsafe static ResultInfo KlRemAllStyles()
        {
            // Same conversion, applied to clearing every style.
            ResultInfo ret = new ResultInfo();
           StatusInfo retVal = remAllStyles();
           if (retVal.error != ResultInfo.RESULT_OK)
           {
               string err = Marshal.PtrToStringAnsi(new System.IntPtr(retVal.description));
               ret.errorDescription = err;
           }
           ret.resultCode = retVal.error;
           return ret;

        }

#endregion
        /// <summary>
        /// This is an ordinary lower-case method, not a C# finalizer, so it runs only when called
        /// explicitly. It calls KlingonKill, pairing with KlingonBorn in the constructor, and
        /// discards the status.
        /// </summary>
        public void finalize()
        {
            KlingonKill();
           
        }

       

    }


    

    
}
