namespace BrateVan.Utils
{
  /// <summary>
  /// value holder that remembers whether a value was assigned
  /// </summary>
  public class IsSet<valueType> {
    /// <summary>
    /// stored value
    /// </summary>
    private valueType pValue;

    /// <summary>
    /// value, setting it marks the holder as set
    /// </summary>
    public valueType Value {
      get { return pValue; }
      set {
        pValue = value;
        // Any assignment, even null or default, marks the holder as set.
        pIsSet = true;
      }
    }

    /// <summary>
    /// true when a value was assigned
    /// </summary>
    private bool pIsSet = false;

    /// <summary>
    /// ctor - value is not set
    /// </summary>
    public IsSet() {
      pIsSet = false;
    }

    /// <summary>
    /// ctor - value is set
    /// </summary>
    /// <param name="value">value</param>
    public IsSet(valueType value) {
      // Uses the property setter so this holder starts out set.
      Value = value;
    }

    /// <summary>
    /// check if value was assigned
    /// </summary>
    /// <returns>true if value is set</returns>
    public bool isSet() {
      return pIsSet;
    }
  }
}
