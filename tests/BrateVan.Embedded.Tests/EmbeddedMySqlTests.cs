using System;
using System.Diagnostics;
using System.IO;
using BrateVan.CWrappers;
using Xunit;

namespace BrateVan.Tests
{
  /// <summary>
  /// the embedded server in a test process of its own: the client and the embedded library
  /// export the same symbols and cannot be loaded in one process
  /// </summary>
  public class EmbeddedMySqlTests
  {
    [Fact]
    public void EmbeddedServerRunsOnDataFolderOfLastStart() {
      // A new temporary folder for each run, so no data from earlier runs is found.
      DataRoot.path = Path.Combine(Path.GetTempPath(), "bratevan-" + Guid.NewGuid().ToString("N"));
      // the first start, in a process of its own (libmariadbd starts once a process): the example writes and exits
      ProcessStartInfo example = new ProcessStartInfo("mono", "CWrappersExample.exe --embedded " + DataRoot.path
        + " \"CREATE DATABASE embedded\" \"CREATE TABLE embedded.items (id INT, label VARCHAR(20))\" \"SELECT 1\"");
      // The relative CWrappersExample.exe is found in the test output folder.
      example.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      example.UseShellExecute = false;
      example.RedirectStandardOutput = true;
      using (Process process = Process.Start(example)) {
        // Output is read before WaitForExit, so a full pipe cannot stall the child; it also serves
        // as the failure message.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
      }
      // This second start must see the database and table that the first process created.
      using (MySqlWrapperUniversal mySql = new MySqlWrapperUniversal()) {
        Assert.Equal(DataRoot.path, mySql.getDataRoot());
        mySql.executeScript("INSERT INTO items VALUES (7, 'seven'); INSERT INTO items VALUES (8, 'eight')", "embedded");
        Assert.Equal("seven", mySql.ExecuteScalar<string>("SELECT label FROM items WHERE id = 7", "embedded"));
        Assert.True(Directory.Exists(Path.Combine(DataRoot.path, "embedded")));
      }
    }
  }
}
