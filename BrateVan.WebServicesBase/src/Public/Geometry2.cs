namespace BrateVan.Public
{
    /// <summary>
    /// plane geometry in internal coordinates
    /// </summary>
    public static class Geometry2
    {
        /// <summary>
        /// point in internal coordinates
        /// </summary>
        public struct Point
        {
            public int x;
            public int y;

            public Point(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// is the point inside the polygon given as x1, y1, x2, y2, ... (ray casting)
        /// </summary>
        /// <param name="isBorderInside">the answer for a point on the border</param>
        public static bool isPointInPolygon(bool isBorderInside, Point point, int[] polygon)
        {
            bool inside = false;
            // a trailing odd value is ignored, and an empty array gives count 0, so the result is
            // false
            int count = polygon.Length / 2;
            // j trails i, so the first pass handles the closing edge from the last vertex back to
            // the first
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                long xi = polygon[2 * i], yi = polygon[2 * i + 1], xj = polygon[2 * j], yj = polygon[2 * j + 1];
                // zero when the point lies on the line through the edge; the long operands keep
                // the int differences from overflowing int
                long cross = (xj - xi) * (point.y - yi) - (yj - yi) * (point.x - xi);
                // collinear and inside the edge's bounding box means the point is on the border,
                // which is answered before any crossing is counted
                if (cross == 0 && point.x >= System.Math.Min(xi, xj) && point.x <= System.Math.Max(xi, xj)
                    && point.y >= System.Math.Min(yi, yj) && point.y <= System.Math.Max(yi, yj))
                    return isBorderInside;
                // half-open test on y, so a vertex shared by two edges flips the state once; it
                // also guarantees yj != yi, so the division never divides by zero
                if ((yi > point.y) != (yj > point.y) && point.x < xi + (double)(xj - xi) * (point.y - yi) / (yj - yi))
                    inside = !inside;
            }
            return inside;
        }
    }
}
