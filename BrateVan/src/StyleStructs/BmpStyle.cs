using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a bitmap
  /// </summary>
  public class BmpStyle : AbstractStyle
  {
    /// <summary>
    /// how much the bitmap grows with zooming (percent)
    /// </summary>
    public byte percentZooming;
    /// <summary>
    /// rotation in degrees
    /// </summary>
    public double rotation;
    /// <summary>
    /// height in pixels
    /// </summary>
    public uint height;
    /// <summary>
    /// width in pixels
    /// </summary>
    public uint width;
    /// <summary>
    /// the bitmap
    /// </summary>
    public byte[] bitmapData;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="styleID">id of the style</param>
    public BmpStyle(uint styleID) : base(styleID) {
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected override byte styleType { get { return 4; } }

    /// <summary>
    /// write the members that follow the header (the bitmap as a length and its bytes)
    /// </summary>
    protected override void writeData(BinaryWriter writer) {
      // The fixed members take 1 + 8 + 4 + 4 = 17 bytes, then a 4-byte length, then the bitmap
      // bytes.
      writer.Write(percentZooming);
      writer.Write(rotation);
      writer.Write(height);
      writer.Write(width);
      // The length is written as a 4-byte int. A null bitmap is written as length 0 with no data;
      // height and width are not checked against it.
      writer.Write(bitmapData == null ? 0 : bitmapData.Length);
      if (bitmapData != null) writer.Write(bitmapData);
    }
  }
}
