/*
 * Shared enums for user-defined entities: a position's coordinate system, alignment, and font flag
 * bits.
 */
using System;
using BrateVan.StyleStructs;
using BrateVan.Structs;
using BrateVan.DataAccess;
using BrateVan.Public;

namespace BrateVan.WebServicesBase
{
    [Serializable]
    public enum CoordTypeEnum
    {
        INTERNAL    = 0,
        /// <summary>
        /// Converters transform only PHI_LAMBDA and SCREEN; INTERNAL and NONE pass through
        /// unchanged.
        /// </summary>
        PHI_LAMBDA  = 1,
        SCREEN      = 2,
        NONE = 9
    }

    public enum AlignEnum : byte
    {
        LEFT_TOP    = 0,
        LEFT_BOTTOM = 1,
        LEFT_CENTER = 2,
        /// <summary>
        /// Several names share a value (LEFT = LEFT_CENTER, TOP = CENTER_TOP), so they are aliases.
        /// </summary>
        LEFT        = 2,
        CENTER_TOP  = 3,
        TOP         = 3,
        CENTER      = 4,
        CENTER_BOTTOM = 5,
        BOTTOM      = 5,
        RIGHT_TOP   = 6,
        RIGHT       = 7,
        RIGHT_CENTER = 7,
        RIGHT_BOTTOM = 8,
    }

    public enum FontFlagsEnum : byte
    {
        FONT_ITALIC     = 128,
        FONT_BOLD       = 64,
        FONT_UNDERLINE  = 32,
        FONT_STRIKEOUT  = 1,
    }
}
