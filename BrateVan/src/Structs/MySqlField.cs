namespace BrateVan.Structs
{
  /// <summary>
  /// column of a MySQL result set
  /// </summary>
  public class MySqlField
  {
    /// <summary>
    /// name of the column (alias)
    /// </summary>
    private string name;
    /// <summary>
    /// name of the column in its table
    /// </summary>
    private string originalName;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="name">name of the column (alias)</param>
    /// <param name="originalName">name of the column in its table</param>
    public MySqlField(string name, string originalName) {
      // Both names are stored as given, null included. For a column selected as a AS b, name is b
      // and originalName is a.
      this.name = name;
      this.originalName = originalName;
    }

    /// <summary>
    /// name of the column (alias)
    /// </summary>
    public string getName() {
      return name;
    }

    /// <summary>
    /// name of the column in its table
    /// </summary>
    public string getOriginalName() {
      return originalName;
    }
  }
}
