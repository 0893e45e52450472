namespace BrateVan.CWrappers
{
    public enum RenderModeEnum
    {
        FASTEST = 1,
        FAST = FASTEST * 2,
        BEST_QUALITY = FASTEST * 4-1,
        QUALITY = FASTEST * 4
    }
}
