using System;
using BrateVan.Structs;

namespace BrateVan.Public
{
    /// <summary>
    /// transformations between longitude/latitude (microdegrees), internal coordinates of an atlas and screen pixels
    /// </summary>
    public static class CoordTransform
    {
        /// <summary>
        /// size of a screen pixel in metres (0.28 mm)
        /// </summary>
        public const double PIXEL_SIZE = 0.00028;

        /// <summary>
        /// x = longitude, y = latitude in microdegrees, to internal coordinates
        /// </summary>
        public static void phiLambda2InternalCoords(ref int x, ref int y, Atlas atlas)
        {
            // Example: originLambda 15,000,000, unitsPerDegree 1000, x 16,500,000 gives 1,500,000
            // × 1000 / 1e6 = 1500. Math.Round rounds midpoints to even.
            x = (int)Math.Round((x - (double)atlas.originLambda) * atlas.unitsPerDegree / 1e6);
            y = (int)Math.Round((y - (double)atlas.originPhi) * atlas.unitsPerDegree / 1e6);
        }

        /// <summary>
        /// pairs x1, y1, x2, y2, ... of longitude, latitude in microdegrees, to internal coordinates in a new array
        /// </summary>
        public static void phiLambda2InternalCoords(ref int[] coords, Atlas atlas)
        {
            // Cloning leaves the caller's array unchanged. A trailing odd element is copied as is.
            coords = (int[])coords.Clone();
            for (int i = 0; i + 1 < coords.Length; i += 2)
                phiLambda2InternalCoords(ref coords[i], ref coords[i + 1], atlas);
        }

        /// <summary>
        /// internal coordinates to x = longitude, y = latitude in microdegrees
        /// </summary>
        public static void internal2PhiLambdaCoords(ref int x, ref int y, Atlas atlas)
        {
            // This inverts phiLambda2InternalCoords: 1500 × 1e6 / 1000 + 15,000,000 = 16,500,000.
            x = (int)Math.Round(x * 1e6 / atlas.unitsPerDegree + atlas.originLambda);
            y = (int)Math.Round(y * 1e6 / atlas.unitsPerDegree + atlas.originPhi);
        }

        /// <summary>
        /// pixels of the map clip (from its top left corner) to internal coordinates
        /// </summary>
        public static void screen2InternalCoords(ref int x, ref int y, MapClip mapClip)
        {
            // mapClip.x/y is the clip centre. Screen y grows downward and internal y upward, hence
            // the minus. Example: width 800, pixelRatio 2 and pixel x 500 give mapClip.x + 200.
            x = (int)Math.Round(mapClip.x + (x - mapClip.width / 2.0) * mapClip.pixelRatio);
            y = (int)Math.Round(mapClip.y - (y - mapClip.height / 2.0) * mapClip.pixelRatio);
        }

        /// <summary>
        /// pairs x1, y1, x2, y2, ... of pixels of the map clip to internal coordinates in a new array
        /// </summary>
        public static void screen2InternalCoords(ref int[] coords, MapClip mapClip)
        {
            coords = (int[])coords.Clone();
            for (int i = 0; i + 1 < coords.Length; i += 2)
                screen2InternalCoords(ref coords[i], ref coords[i + 1], mapClip);
        }

        /// <summary>
        /// map scale (1 : N) of a pixel ratio (internal units per pixel)
        /// </summary>
        public static int getMapScaleFromPixelRatio(Atlas atlas, double pixelRatio)
        {
            // Example: pixelRatio 10 and metresPerUnit 0.5 give 5 m per pixel, and 5 / 0.00028 ≈
            // 17857, so the scale is 1 : 17857.
            return (int)Math.Round(pixelRatio * atlas.metresPerUnit / PIXEL_SIZE);
        }
    }
}
