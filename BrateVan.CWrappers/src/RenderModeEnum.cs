/*
 * Render mode codes, fixed at values one through four.
 */
namespace BrateVan.CWrappers
{
    public enum RenderModeEnum
    {
        FASTEST = 1,
        FAST = 2,
        BEST_QUALITY = 3,
        QUALITY = 4
    }
}
