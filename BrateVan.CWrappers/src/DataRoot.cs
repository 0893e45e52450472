/*
 * Holds one process-wide static path, null until some caller assigns it.
 */
namespace BrateVan.CWrappers
{
	public class DataRoot
	{
		public static string path;
	}
}
