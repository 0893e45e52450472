using System;
using System.IO;
using System.Text;

namespace BrateVan.Utils
{
  /// <summary>
  /// common helpers
  /// </summary>
  public static class CommonUtils
  {
    /// <summary>
    /// short names of the months (index 0 - January)
    /// </summary>
    public static readonly string[] MONTHS = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// <summary>
    /// append a text to a file (UTF-8), creating the file
    /// </summary>
    public static void writeString2File(string text, string path) {
      // The file is created if it is missing; otherwise the text is added at its end.
      File.AppendAllText(path, text, Encoding.UTF8);
    }

    /// <summary>
    /// seconds from 1970-01-01 00:00 UTC
    /// </summary>
    public static int GetUnixDateTime(DateTime dateTime) {
      // Unspecified times count as local for ToUniversalTime. The cast drops fractions, so
      // 00:00:01.9 UTC gives 1.
      return (int)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
  }
}
