using System;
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
    public void EmbeddedServerRunsOnDataFolder() {
      DataRoot.path = Path.Combine(Path.GetTempPath(), "bratevan-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(DataRoot.path, "temp"));
      using (MySqlWrapperUniversal mySql = new MySqlWrapperUniversal()) {
        Assert.Equal(DataRoot.path, mySql.getDataRoot());
        mySql.executeNonQuery("CREATE DATABASE embedded", null);
        mySql.executeScript("CREATE TABLE items (id INT, label VARCHAR(20)); INSERT INTO items VALUES (7, 'seven')", "embedded");
        Assert.Equal("seven", mySql.ExecuteScalar<string>("SELECT label FROM items WHERE id = 7", "embedded"));
        Assert.True(Directory.Exists(Path.Combine(DataRoot.path, "embedded")));
      }
    }
  }
}
