/*
 * Reads the MySQL connection for the tests from environment variables, falling back to local
 * defaults, and creates fresh temporary folders. The assembly attribute turns off parallel test
 * runs, so tests that share the database, the static log folder and the virtual reader run one
 * after another.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrateVan.Tests
{
  /// <summary>
  /// where the tests find the MySQL server (set by .ci/run; the defaults are this machine's)
  /// </summary>
  static class TestSettings
  {
    public static string MySqlHost { get { return Setting("BRATEVAN_MYSQL_HOST", "127.0.0.1"); } }
    /// <summary>
    /// uint.Parse throws if the port variable is not a number.
    /// </summary>
    public static uint MySqlPort { get { return uint.Parse(Setting("BRATEVAN_MYSQL_PORT", "3306")); } }
    public static string MySqlUser { get { return Setting("BRATEVAN_MYSQL_USER", "bratevan"); } }
    public static string MySqlPassword { get { return Setting("BRATEVAN_MYSQL_PASSWORD", "bratevan"); } }

    static string Setting(string name, string defaultValue) {
      return Environment.GetEnvironmentVariable(name) ?? defaultValue;
    }

    public static string NewFolder() {
      // A GUID in "N" form is 32 hex digits without dashes, so each call gets a new, empty folder.
      string folder = Path.Combine(Path.GetTempPath(), "bratevan-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return folder;
    }
  }
}
