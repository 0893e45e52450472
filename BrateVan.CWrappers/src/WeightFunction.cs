namespace BrateVan.CWrappers
{
    /// <summary>
    /// function call for returning weight for specific road segment
    /// </summary>
    public unsafe delegate double WeightFunctionDelegate(double a, int b, int id);
}
