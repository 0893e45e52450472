using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a polygon
  /// </summary>
  public class PolygonStyle : AbstractStyle
  {
    /// <summary>
    /// colour of the border
    /// </summary>
    public ARGB borderColor;
    /// <summary>
    /// width of the border
    /// </summary>
    public short borderSize;
    /// <summary>
    /// fill colour
    /// </summary>
    public ARGB color;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="styleID">id of the style</param>
    public PolygonStyle(uint styleID) : base(styleID) {
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected override byte styleType { get { return 2; } }

    /// <summary>
    /// write the members that follow the header
    /// </summary>
    protected override void writeData(BinaryWriter writer) {
      // The members are border colour 4, border size 2 and fill colour 4, which gives 10 bytes, so
      // ToBytes returns 35 bytes in all.
      borderColor.write(writer);
      writer.Write(borderSize);
      color.write(writer);
    }
  }
}
