using System;
using System.Runtime.InteropServices;

namespace BrateVan.CWrappers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct VirtualCar
    {

        /// <summary>
        /// TOLL_ROAD is bit 4 and the vehicle types are bits 8 to 14, so they can be OR-ed together
        /// into flags without overlap.
        /// </summary>
        public const UInt16 TOLL_ROAD = 16;

        /// <summary>
        /// type car
        /// </summary>
        public const UInt16 AUTOMOBIL = 256;
        public const UInt16 BUS = 512;
        public const UInt16 TAXI = 1024;
        public const UInt16 PEDESTRIAN = 2048;
        public const UInt16 TRUCK = 4096;
        public const UInt16 DELIVERY = 8192;
        public const UInt16 EMERGENCY = 16384;
        /// <summary>
        /// Unmanaged size is 48 bytes: four UInt16 (8), 8 speed bytes and 8 floats (32). Allocate
        /// both arrays with 8 entries. A byte caps each speed at 255.
        /// </summary>
        public UInt16 flags;
        /// <summary>
        /// in cm
        /// </summary>
        public UInt16 width;
        /// <summary>
        /// in cm
        /// </summary>
        public UInt16 height;
        /// <summary>
        /// centa kgs
        /// </summary>
        public UInt16 weight;
        /// <summary>
        /// kmph ... road category
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] avg_speed;
        /// <summary>
        /// consumption per distance, based wrt RoadCategoryEnum
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public float[] consumption;

    }

}
