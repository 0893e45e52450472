using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a line
  /// </summary>
  public class LineStyle : AbstractStyle
  {
    /// <summary>
    /// width of the line
    /// </summary>
    public short width;
    /// <summary>
    /// colour of the border
    /// </summary>
    public ARGB borderColor;
    /// <summary>
    /// width of the border
    /// </summary>
    public short borderSize;
    /// <summary>
    /// how much the width grows with zooming (percent)
    /// </summary>
    public byte percentZooming;
    /// <summary>
    /// colour of the line
    /// </summary>
    public ARGB color;

    /// <summary>
    /// ctor
    /// </summary>
    public LineStyle() {
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="styleID">id of the style</param>
    public LineStyle(uint styleID) : base(styleID) {
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected override byte styleType { get { return 1; } }

    /// <summary>
    /// write the members that follow the header
    /// </summary>
    protected override void writeData(BinaryWriter writer) {
      // The member order and sizes make up the format: width 2, border colour 4, border size 2,
      // zooming 1, colour 4, which gives 13 bytes after the header.
      writer.Write(width);
      borderColor.write(writer);
      writer.Write(borderSize);
      writer.Write(percentZooming);
      color.write(writer);
    }
  }
}
