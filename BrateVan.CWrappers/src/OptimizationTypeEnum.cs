/*
 * Route optimization goal, cast to int and passed to PC_alg_astar.
 */
namespace BrateVan.CWrappers
{
	public enum OptimizationTypeEnum
	{
		SHORTEST = 2,
		FASTEST = 4,
		CHEAPEST = 8
	}
}
