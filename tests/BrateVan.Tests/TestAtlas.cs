/*
 * Builds a small atlas in MySQL for the search, statistics and log tests, filling it at most once
 * per test run. Load points the data access layer at the configured server on every call, but only
 * the first successful call drops, recreates and fills the databases, guarded by a static flag.
 * The schema script is read from an sql folder next to the test assembly and run into both the
 * atlas database and the shared fulltext database. A single script then inserts the layer,
 * entities, bound tables, addresses and one fulltext row. Vectors turns polygon rings into hex so
 * they can be spliced into that script as binary literals.
 */
using System.IO;
using BrateVan.CWrappers;

namespace BrateVan.Tests
{
  /// <summary>
  /// a tiny atlas "testatlas" in the atlas schema (sql/atlas.sql): internal coordinates are microdegrees
  /// </summary>
  static class TestAtlas
  {
    /// <summary>
    /// This is the atlas id registered in the atlas list and passed to the search and statistics
    /// calls.
    /// </summary>
    public const string Id = "testatlas";

    /// <summary>
    /// It is set only after the whole script has run, so if a load throws, the next test tries the
    /// load again.
    /// </summary>
    static bool loaded;

    public static void Load() {
      // The connection settings are assigned before the early return, so every caller leaves
      // DataAccess pointed at the test server, even once the data is loaded.
      BrateVan.DataAccess.DataAccess.host = TestSettings.MySqlHost;
      BrateVan.DataAccess.DataAccess.port = TestSettings.MySqlPort;
      BrateVan.DataAccess.DataAccess.user = TestSettings.MySqlUser;
      BrateVan.DataAccess.DataAccess.password = TestSettings.MySqlPassword;
      if (loaded) return;
      string schema = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(TestAtlas).Assembly.Location), "sql", "atlas.sql"));
      using (MySqlWrapperUniversal mySql = new MySqlWrapperUniversal(TestSettings.MySqlHost, TestSettings.MySqlPort, TestSettings.MySqlUser, TestSettings.MySqlPassword)) {
        // Both databases are dropped first so that a rerun starts from scratch rather than hitting
        // duplicate rows.
        mySql.executeScript("DROP DATABASE IF EXISTS bratevan_testatlas; DROP DATABASE IF EXISTS fulltextatlas; CREATE DATABASE bratevan_testatlas CHARACTER SET utf8", null);
        mySql.executeScript(schema, "bratevan_testatlas");
        mySql.executeScript(schema, "fulltextatlas");
        // Entity 1 is a square from 0 to 2000 around 1000,1000, with a second ring from 800 to
        // 1200 flagged 1. SearchFindsInTinyAtlas treats 1000,1000 as outside, because that point
        // falls in this ring. Entity 2 is a square from 4000 to 6000 around 5000,5000. The
        // fulltext row repeats entity 1's centre and bounding box.
        mySql.executeScript(@"
          REPLACE INTO _bratevan.atlases VALUES ('testatlas', 'bratevan_testatlas', 0, 0, 1000000, 0.11);
          INSERT INTO layers VALUES (1, 'Towns');
          INSERT INTO sublayers VALUES (10, 1, 'Town areas', 'town_areas', 1);
          INSERT INTO entities VALUES
            (10, 1, 1, 1000, 1000, 0, 0, 2000, 2000, 0x" + Vectors(0, 0, 0, 2000, 0, 2000, 2000, 0, 2000) + Vectors(1, 800, 800, 1200, 800, 1200, 1200, 800, 1200) + @"),
            (10, 2, 2, 5000, 5000, 4000, 4000, 6000, 6000, 0x" + Vectors(0, 4000, 4000, 6000, 4000, 6000, 6000, 4000, 6000) + @");
          CREATE TABLE towns (id INT PRIMARY KEY, name VARCHAR(255), level VARCHAR(64), FULLTEXT KEY (name));
          INSERT INTO towns VALUES (1, 'Brno Centre', 'CZ.JM.BRNO'), (2, 'Praha Centre', 'CZ.PR.PRAHA');
          INSERT INTO data_bindings VALUES ('town_areas', 'towns');
          INSERT INTO table_descriptions VALUES ('towns', 'Towns', 5, 1, 'name'), ('addresses', 'Addresses', 2, 0, NULL);
          INSERT INTO addresses VALUES
            (1, 12, 0, 'a', 'Main Street', NULL, 'Centre', 'Brno', '60200', NULL, NULL),
            (2, 14, 0, NULL, 'Main Street', NULL, 'Centre', 'Brno', '60200', NULL, NULL),
            (3, 1, 0, NULL, 'Long Road', NULL, 'Old Town', 'Praha', '11000', NULL, NULL);
          INSERT INTO fulltextatlas.fulltext (name, originalAtlas, originalId, hasGraphicsEntity, originalLayerId, originalSubLayerId, gr_Id, gr_x, gr_y, gr_xMin, gr_yMin, gr_xMax, gr_yMax)
            VALUES ('Brno Centre', 'testatlas', 1, 1, 1, 10, 1, 1000, 1000, 0, 0, 2000, 2000)", "bratevan_testatlas");
      }
      loaded = true;
    }

    /// <summary>
    /// a vector as stored: flags, count of numbers, the numbers (32-bit little endian, as hex digits)
    /// </summary>
    static string Vectors(int flags, params int[] numbers) {
      // Writes the flags, the count of numbers and each number as four bytes in the machine's byte
      // order, with two hex digits per byte. For example, Vectors(0, 1, 2) gives 00000000 02000000
      // 01000000 02000000.
      System.Text.StringBuilder hex = new System.Text.StringBuilder();
      int[] all = new int[numbers.Length + 2];
      all[0] = flags;
      all[1] = numbers.Length;
      numbers.CopyTo(all, 2);
      foreach (int number in all)
        foreach (byte b in System.BitConverter.GetBytes(number)) hex.Append(b.ToString("X2"));
      return hex.ToString();
    }
  }
}
