using System;
using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// colour with alpha channel
  /// </summary>
  [Serializable]
  public struct ARGB
  {
    /// <summary>
    /// alpha channel (255 - opaque)
    /// </summary>
    public byte a;
    /// <summary>
    /// red
    /// </summary>
    public byte r;
    /// <summary>
    /// green
    /// </summary>
    public byte g;
    /// <summary>
    /// blue
    /// </summary>
    public byte b;

    /// <summary>
    /// ctor
    /// </summary>
    public ARGB(byte a, byte r, byte g, byte b) {
      this.a = a;
      this.r = r;
      this.g = g;
      this.b = b;
    }

    /// <summary>
    /// write the colour as four bytes: a, r, g, b
    /// </summary>
    public void write(BinaryWriter writer) {
      // Every colour in every style is written in this a, r, g, b order, one byte each, so
      // changing it changes the layout of all styles.
      writer.Write(a);
      writer.Write(r);
      writer.Write(g);
      writer.Write(b);
    }
  }
}
