using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a map entity, handed to the renderer as bytes
  /// </summary>
  /// <remarks>
  /// every style starts with the same header: uint styleID, byte style type, uint length of the whole style in bytes,
  /// then int entityID, int offset_x, int offset_y, background colour (a, r, g, b)
  /// </remarks>
  public abstract class AbstractStyle
  {
    /// <summary>
    /// id of the style
    /// </summary>
    public uint styleID;
    /// <summary>
    /// type of the entity the style is for
    /// </summary>
    public int entityID;
    /// <summary>
    /// horizontal offset of the drawing in pixels
    /// </summary>
    public int offset_x;
    /// <summary>
    /// vertical offset of the drawing in pixels
    /// </summary>
    public int offset_y;
    /// <summary>
    /// background colour
    /// </summary>
    public ARGB backgroundColor;

    /// <summary>
    /// ctor
    /// </summary>
    protected AbstractStyle() {
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="styleID">id of the style</param>
    protected AbstractStyle(uint styleID) {
      this.styleID = styleID;
    }

    /// <summary>
    /// type of the style in the header
    /// </summary>
    protected abstract byte styleType { get; }

    /// <summary>
    /// write the members that follow the header
    /// </summary>
    protected abstract void writeData(BinaryWriter writer);

    /// <summary>
    /// style in the renderer's format
    /// </summary>
    /// <returns>header followed by the members</returns>
    public byte[] ToBytes() {
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(stream)) {
        writer.Write(styleID);
        writer.Write(styleType);
        // This is a placeholder for the total length, which is known only after writeData has run.
        writer.Write((uint)0);
        writer.Write(entityID);
        writer.Write(offset_x);
        writer.Write(offset_y);
        backgroundColor.write(writer);
        writeData(writer);
        // Flush before ToArray, so everything the writer has buffered is in the stream.
        writer.Flush();
        byte[] bytes = stream.ToArray();
        // Offset 5 is right after styleID (4 bytes) and style type (1 byte). The header is 25
        // bytes, so a LineStyle (13 member bytes) gets the length 38.
        System.BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 5);
        return bytes;
      }
    }
  }
}
