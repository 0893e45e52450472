/*
 * Six ints laid out in order with one-byte packing: minimum and maximum X and Y, plus start and
 * end lengths.
 */
using System.Runtime.InteropServices;
using BrateVan.Structs;

namespace BrateVan.CWrappers
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TextStruct 
    {
        public int minX;
        public int maxX;
        public int minY;
        public int maxY;
        public int startLenght;
        public int endLenght;
    }
}
