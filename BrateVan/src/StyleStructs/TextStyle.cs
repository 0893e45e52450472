using System.IO;
using System.Text;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a text
  /// </summary>
  public class TextStyle : AbstractStyle
  {
    /// <summary>
    /// how much the font grows with zooming (percent)
    /// </summary>
    public byte percentZooming;
    /// <summary>
    /// rotation in degrees
    /// </summary>
    public double rotation;
    /// <summary>
    /// name of the font family
    /// </summary>
    public string fontFamily;
    /// <summary>
    /// 1 - underlined
    /// </summary>
    public byte underLineStyle;
    /// <summary>
    /// bold, italic, strikeout flags
    /// </summary>
    public byte styleFlags;
    /// <summary>
    /// size of the font
    /// </summary>
    public byte fontSize;
    /// <summary>
    /// colour of the text
    /// </summary>
    public ARGB textColor;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="styleID">id of the style</param>
    public TextStyle(uint styleID) : base(styleID) {
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected override byte styleType { get { return 3; } }

    /// <summary>
    /// write the members that follow the header (the font family as a length and UTF-16 text)
    /// </summary>
    protected override void writeData(BinaryWriter writer) {
      writer.Write(percentZooming);
      writer.Write(rotation);
      // A null font family is written like an empty one, with length 0 and no text. UTF-16 takes
      // two bytes per character, so "Arial" gives 10 bytes.
      byte[] family = Encoding.Unicode.GetBytes(fontFamily ?? "");
      // The prefix counts bytes, not characters, in a 2-byte unsigned length.
      writer.Write((ushort)family.Length);
      writer.Write(family);
      writer.Write(underLineStyle);
      writer.Write(styleFlags);
      writer.Write(fontSize);
      textColor.write(writer);
    }
  }
}
