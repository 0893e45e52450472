namespace BrateVan.Structs
{
  /// <summary>
  /// result of an operation: code (HTTP like) and description of an error
  /// </summary>
  public class ResultInfo
  {
    /// <summary>
    /// operation succeeded
    /// </summary>
    public const int RESULT_OK = 200;
    /// <summary>
    /// wrong input
    /// </summary>
    public const int RESULT_BAD_REQUEST = 400;
    /// <summary>
    /// failure inside
    /// </summary>
    public const int RESULT_INTERNAL_ERROR = 500;

    /// <summary>
    /// result code
    /// </summary>
    public int resultCode;
    /// <summary>
    /// description of an error
    /// </summary>
    public string errorDescription;
    /// <summary>
    /// warning of a successful operation
    /// </summary>
    public string warning;

    /// <summary>
    /// ctor - success
    /// </summary>
    public ResultInfo() {
      // Only resultCode is set here; errorDescription and warning stay null until a caller fills
      // them.
      resultCode = RESULT_OK;
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="resultCode">result code</param>
    /// <param name="errorDescription">description of an error</param>
    public ResultInfo(int resultCode, string errorDescription) {
      // The code is kept as given and not checked against the three constants, so any int can be
      // stored.
      this.resultCode = resultCode;
      this.errorDescription = errorDescription;
    }
  }
}
