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
    /// ctor
    /// </summary>
    public LineStyle() {
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected override byte styleType { get { return 1; } }

    /// <summary>
    /// write the members that follow the header
    /// </summary>
    protected override void writeData(BinaryWriter writer) {
      writer.Write(width);
    }
  }
}
