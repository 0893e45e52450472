using System;
using System.Drawing;

namespace BrateVan.Utils.VectorAlgebra2D
{
  /// <summary>
  /// vector
  /// </summary>
  public class Vector2D {
    /// <summary>
    /// x coordinate
    /// </summary>
    public double x;
    /// <summary>
    /// y coordinate
    /// </summary>
    public double y;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="x">x coordinate</param>
    /// <param name="y">y coordinate</param>
    public Vector2D(double x, double y) {
      this.x = x;
      this.y = y;

    }

    /// <summary>
    /// ctor - vector defined by points
    /// </summary>
    /// <param name="a">p1</param>
    /// <param name="b">p2</param>
    public Vector2D(Point a, Point b) {
      // The vector points from a to b.
      x = b.X-a.X;
      y = b.Y-a.Y;
    }

    /// <summary>
    /// length of the vector
    /// </summary>
    /// <returns>length</returns>
    public double getLength() {
      return Math.Sqrt(x*x+y*y);
    }

    /// <summary>
    /// normalize vector to unit vector
    /// </summary>
    public void normalize() {
      double length = getLength();

      // A zero-length vector gives NaN components.
      x /= length;
      y /= length;
    }
  }

  /// <summary>
  /// algebra functions
  /// </summary>
  public class Algebra {
    /// <summary>
    /// dot product of two vectors
    /// </summary>
    public static double getDotProduct(Vector2D v1, Vector2D v2) {
      return v1.x*v2.x + v1.y*v2.y;
    }

    /// <summary>
    /// cross product of two vectors
    /// </summary>
    public static double getCrossProduct(Vector2D v1, Vector2D v2) {
      // This is the z component of the 3D cross product; it is positive when v2 lies
      // counterclockwise of v1 in y-up axes.
      return v1.x*v2.y - v2.x*v1.y;
    }

    /// <summary>
    /// get angle between two unit (or cuboid) vectors
    /// </summary>
    /// <remarks>angle between is correct only for unit vectors (and angles), for others use cuboid vectors.[if angle is ~90 between two unit vectors, between cuboid vectors it will be ~-90]</remarks>
    public static double GetAngle(Vector2D v1, Vector2D v2) {
      v1 = new Vector2D(v1.x, v1.y); // the caller's vectors stay as they are
      v2 = new Vector2D(v2.x, v2.y);
      v1.normalize();
      v2.normalize();

      double dotProduct = getDotProduct(v1, v2);
      double crossProduct = getCrossProduct(v1, v2);
      //
      //cos; sin
      //
      double angle = Math.Atan2(dotProduct, crossProduct);
      //convert angle to range (-pi; pi]
      if (angle <= -Math.PI/2) {
        // Results at or below -pi/2 come from Atan2 wrapping; adding 3pi/2 restores them, so v1
        // (1,0) and v2 (-1,0) give pi.
        angle *= -1;
        angle = Math.PI - angle + Math.PI/2;
      } else {
        angle -= Math.PI/2 ;
      }

      if ((angle < -Math.PI) || (angle > Math.PI)) Console.WriteLine(angle.ToString());
      return angle;
    }
  }
}
