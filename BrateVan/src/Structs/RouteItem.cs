using System.Runtime.InteropServices;

namespace BrateVan.Structs
{
  /// <summary>
  /// one edge of a computed route, as the routing engine writes it (36 bytes)
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct RouteItem
  {
    /// <summary>
    /// id of the edge
    /// </summary>
    public uint edgeId;
    /// <summary>
    /// vertex the edge is entered at
    /// </summary>
    public uint startVertexId;
    /// <summary>
    /// vertex the edge is left at
    /// </summary>
    public uint endVertexId;
    /// <summary>
    /// length of the edge
    /// </summary>
    public double length;
    /// <summary>
    /// cost of the edge for the optimization
    /// </summary>
    public double cost;
    /// <summary>
    /// length of the route up to the end of this edge
    /// </summary>
    public double totalLength;
  }
}
