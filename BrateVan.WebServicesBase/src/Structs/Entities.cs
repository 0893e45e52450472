using System;

namespace BrateVan.Structs
{
    /// <summary>
    /// entity of a map: id, type, style, position and bounding rectangle in internal coordinates
    /// </summary>
    public abstract class AbstractEntity
    {
        public const int POLYGON = 1;
        public const int LINE = 2;
        public const int TEXT = 3;
        public const int BITMAP = 4;

        /// <summary>
        /// bytes of the header: id, type, style, x, y, bounding rectangle, data length
        /// </summary>
        public const int HEADER_LENGTH = 37;

        public int headerLength;
        public int id;
        /// <summary>
        /// type of the entity (POLYGON, LINE, TEXT, BITMAP)
        /// </summary>
        public int entityId;
        public uint styleId;
        public int x, y, xMin, yMin, xMax, yMax;
        /// <summary>
        /// bytes of the data that follow the header
        /// </summary>
        public int dataLength;

        protected AbstractEntity(int entityId)
        {
            this.entityId = entityId;
        }

        public int getHeaderLength()
        {
            return HEADER_LENGTH;
        }
    }

    /// <summary>
    /// entity made of vectors
    /// </summary>
    public abstract class VectorEntity : AbstractEntity
    {
        public Vector[] vectors;
        public int vectorCount;

        protected VectorEntity(int entityId) : base(entityId)
        {
        }

        public void setDataLength()
        {
            // The reset keeps repeated calls from adding up. Only the first vectorCount vectors
            // are counted.
            dataLength = 0;
            for (int i = 0; i < vectorCount; i++)
                dataLength += vectors[i].getByteLength();
        }

        /// <summary>
        /// bounding rectangle of the vectors
        /// </summary>
        public void setMBRFromData()
        {
            // Starting from the extremes lets any point replace them. With no vectors or no
            // complete pair, the rectangle stays inverted: xMin is int.MaxValue and xMax is
            // int.MinValue.
            xMin = yMin = int.MaxValue;
            xMax = yMax = int.MinValue;
            // An odd last number has no partner and is skipped by the j + 1 bound.
            for (int i = 0; i < vectorCount; i++)
                for (int j = 0; j + 1 < vectors[i].data.Length; j += 2)
                {
                    xMin = Math.Min(xMin, vectors[i].data[j]);
                    xMax = Math.Max(xMax, vectors[i].data[j]);
                    yMin = Math.Min(yMin, vectors[i].data[j + 1]);
                    yMax = Math.Max(yMax, vectors[i].data[j + 1]);
                }
        }
    }

    public class PolygonEntity : VectorEntity
    {
        public PolygonEntity() : base(POLYGON)
        {
        }
    }

    public class LineEntity : VectorEntity
    {
        public LineEntity() : base(LINE)
        {
        }
    }

    public class SimpleTextEntity : AbstractEntity
    {
        public byte[] text;
        public ushort textLength;

        public SimpleTextEntity() : base(TEXT)
        {
        }
    }

    public class BitmapEntity : AbstractEntity
    {
        public BitmapEntity() : base(BITMAP)
        {
        }
    }

    /// <summary>
    /// vector of points (x1, y1, x2, y2, ...) in internal coordinates
    /// </summary>
    public class Vector
    {
        public const ushort HOLE = 1;

        /// <summary>
        /// flags of the vector (HOLE)
        /// </summary>
        public ushort flags;
        /// <summary>
        /// number of points
        /// </summary>
        public int length;
        public int[] data;

        public Vector(ushort flags, int[] data)
        {
            this.flags = flags;
            this.data = data;
        }

        public bool isHole()
        {
            return (flags & HOLE) != 0;
        }

        public void setLength()
        {
            // An odd count of numbers rounds down to whole points.
            length = data == null ? 0 : data.Length / 2;
        }

        /// <summary>
        /// bytes of the vector as stored: ushort flags, int count of numbers, the numbers
        /// </summary>
        public int getByteLength()
        {
            // Three points are 6 numbers, so 2 + 4 + 24 = 32 bytes. Null data counts as 6 bytes.
            return 2 + 4 + 4 * (data == null ? 0 : data.Length);
        }

        /// <summary>
        /// vectors stored as integers one after another: flags, count of numbers, the numbers
        /// </summary>
        public static Vector[] FromInts(int[] stored)
        {
            System.Collections.Generic.List<Vector> vectors = new System.Collections.Generic.List<Vector>();
            for (int i = 0; i + 1 < stored.Length; )
            {
                // The count is of numbers, not points. A negative count throws OverflowException,
                // and a count past the end makes Array.Copy throw. For example, {1, 4, 10, 20, 30,
                // 40} gives one vector with flags 1 and two points.
                int[] data = new int[stored[i + 1]];
                Array.Copy(stored, i + 2, data, 0, data.Length);
                Vector vector = new Vector((ushort)stored[i], data);
                vector.setLength();
                vectors.Add(vector);
                // This skips the flags and count ints plus the numbers. A single leftover int at
                // the end is ignored by the loop condition.
                i += 2 + data.Length;
            }
            return vectors.ToArray();
        }
    }
}
