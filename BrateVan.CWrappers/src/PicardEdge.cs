/*
 * Plain record of an edge id with its start and end vertex ids.
 */
namespace BrateVan.CWrappers
{
	public struct PicardEdge
	{
		public uint edgeId;
		public uint startVertexId;
		public uint endVertexId;
	}
}
