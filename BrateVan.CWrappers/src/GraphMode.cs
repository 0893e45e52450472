/*
 * Graph open mode, cast to int for the native graph loader.
 */
namespace BrateVan.CWrappers
{
	public enum GraphMode
	{
		READ_ONLY = 0,
		EDITABLE = 1
	}
}
