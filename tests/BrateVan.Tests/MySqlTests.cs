/*
 * Runs MySqlWrapperUniversal against the server named in TestSettings. A scratch database is
 * recreated, typed rows are written and read back, and a rollback is checked. Errors surface as
 * MySqlException with code, database and query. Connection reuse across wrapper instances is
 * observed through a session variable.
 */
using System;
using BrateVan.CWrappers;
using BrateVan.CWrappers.MySql;
using Xunit;

namespace BrateVan.Tests
{
  public class MySqlTests
  {
    static MySqlWrapperUniversal Connect() {
      return new MySqlWrapperUniversal(TestSettings.MySqlHost, TestSettings.MySqlPort, TestSettings.MySqlUser, TestSettings.MySqlPassword);
    }

    [Fact]
    public void ServerQueriesReturnInsertedRows() {
      using (MySqlWrapperUniversal mySql = Connect()) {
        // Dropping first lets reruns start from an empty database; null runs the script with no
        // default database.
        mySql.executeScript("DROP DATABASE IF EXISTS bratevan_c1; CREATE DATABASE bratevan_c1 CHARACTER SET utf8", null);
        mySql.executeNonQuery("CREATE TABLE towns (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), people BIGINT, area DOUBLE, shape BLOB)", "bratevan_c1");
        // Escaping keeps the quotes inside the value from ending the SQL literal.
        string name = mySql.getEscapeString("Brno's \"Žabovřesky\"");
        // 5000000000 is beyond the int range, hence the BIGINT column and readLong below.
        Assert.Equal(1, mySql.executeNonQuery("INSERT INTO towns (name, people, area, shape) VALUES ('" + name + "', 5000000000, 2.5, 0x0100000002000000FEFFFFFF)", "bratevan_c1"));
        Assert.Equal(1UL, mySql.LastInsertedId());
        // executeScript returns the affected row count of each statement in order.
        Assert.Equal(new[] { 1, 1 }, mySql.executeScript("INSERT INTO towns (name) VALUES ('Praha'); UPDATE towns SET area = 1 WHERE name = 'Praha'", "bratevan_c1"));

        Query query = mySql.executeQuery("SELECT id, name AS town, people, area, shape FROM towns ORDER BY id", "bratevan_c1");
        Assert.Equal(2, mySql.getRecordCount(query));
        Assert.Equal("town", query.fields[1].getName());
        // With an alias, getName gives the alias and getOriginalName the table column.
        Assert.Equal("name", query.fields[1].getOriginalName());
        Assert.True(mySql.readNextRow(ref query));
        Assert.Equal(1, mySql.readInt(0, query));
        Assert.Equal("Brno's \"Žabovřesky\"", mySql.readUTF8String(1, query));
        Assert.Equal(5000000000L, mySql.readLong(2, query));
        Assert.Equal(2.5, mySql.readDouble(3, query));
        Assert.Equal(new[] { 1, 2, -2 }, mySql.readSimplePolygon(4, query));
        Assert.True(mySql.readNextRow(ref query));
        Assert.Equal("Praha", mySql.readString(1, query));
        // The Praha row set only name and area, so people is NULL.
        Assert.True(mySql.isNull(2, query));
        Assert.False(mySql.readNextRow(ref query));
        mySql.freeResultSet(query);

        Assert.True(mySql.BeginTransaction());
        mySql.executeNonQuery("DELETE FROM towns", "bratevan_c1");
        Assert.True(mySql.Rollback());
        // The rollback undid the DELETE, so both rows remain.
        Assert.Equal(2, mySql.ExecuteScalar("SELECT COUNT(*) FROM towns", "bratevan_c1"));
        Assert.Equal(new[] { "id", "name", "people", "area", "shape" },
          Array.ConvertAll(mySql.getFieldList("bratevan_c1", "towns"), field => field.getName()));

        MySqlException error = Assert.Throws<MySqlException>(() => mySql.executeQuery("SELECT * FROM missing", "bratevan_c1"));
        // 1146 is MySQL's unknown-table error; the exception also carries the database and the
        // failing query.
        Assert.Equal(1146u, error.ErrorCode);
        Assert.Equal("bratevan_c1", error.Database);
        Assert.Equal("SELECT * FROM missing", error.Query);
      }
    }

    [Fact]
    public void ConnectionPoolReusesConnections() {
      using (MySqlWrapperUniversal first = Connect()) {
        first.executeNonQuery("SET @marker = 42", null);
      }
      using (MySqlWrapperUniversal second = Connect()) {
        // A session variable lives on one connection, so seeing 42 here means the first wrapper's
        // connection was pooled and reused.
        Assert.Equal(42, second.ExecuteScalar("SELECT @marker", null));
        second.stopServer();
        second.FreeConnections();
        second.startServer();
        // After the restart and FreeConnections the new connection has no @marker; the assert
        // expects 0 for the NULL value.
        Assert.Equal(0, second.ExecuteScalar("SELECT @marker", null));

        MySqlException error = Assert.Throws<MySqlException>(() =>
          new MySqlWrapperUniversal(TestSettings.MySqlHost, TestSettings.MySqlPort, TestSettings.MySqlUser, "wrong password"));
        // 1045 is MySQL's access-denied error, raised from the constructor.
        Assert.Equal(1045u, error.ErrorCode);
      }
    }
  }
}
