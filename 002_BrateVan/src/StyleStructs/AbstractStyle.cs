using System.IO;

namespace BrateVan.StyleStructs
{
  /// <summary>
  /// style of a map entity, handed to the renderer as bytes
  /// </summary>
  /// <remarks>
  /// every style starts with the same header: uint styleID, byte style type, uint length of the whole style in bytes
  /// </remarks>
  public abstract class AbstractStyle
  {
    /// <summary>
    /// id of the style
    /// </summary>
    public uint styleID;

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
        writer.Write((uint)0);
        writeData(writer);
        writer.Flush();
        byte[] bytes = stream.ToArray();
        System.BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 5);
        return bytes;
      }
    }
  }
}
