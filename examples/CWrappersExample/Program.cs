/*
 * Opens a MySqlWrapperUniversal in one of two ways: embedded, after pointing DataRoot.path at a
 * data folder that gets a temp subfolder, or against a server given by host, port, user and
 * password. The variable first records where the SQL arguments begin. Every SQL argument except
 * the last runs through executeNonQuery, and the last runs through executeQuery, with its rows
 * printed tab-separated. The exit code is 1 for a wrong argument list, 2 when setting up or
 * connecting throws, and 3 when a statement throws a MySqlException.
 */
using System;
using System.IO;
using BrateVan.CWrappers;
using BrateVan.CWrappers.MySql;

namespace CWrappersExample
{
  /// <summary>
  /// example of BrateVan.CWrappers: runs SQL statements through MySqlWrapperUniversal and prints the rows of the last one
  /// </summary>
  /// <example>mono CWrappersExample.exe 127.0.0.1 3306 user password "SELECT 1"</example>
  /// <example>mono CWrappersExample.exe --embedded /tmp/data "CREATE DATABASE d" "SELECT VERSION()"</example>
  class Program
  {
    static int Main(string[] args) {
      int first;
      MySqlWrapperUniversal mySql;
      try {
        // Each form needs at least one statement after its own arguments. The embedded form
        // therefore needs three arguments and the server form five.
        if (args.Length >= 3 && args[0] == "--embedded") {
          DataRoot.path = Path.GetFullPath(args[1]);
          Directory.CreateDirectory(Path.Combine(DataRoot.path, "temp"));
          mySql = new MySqlWrapperUniversal();
          first = 2;
        } else if (args.Length >= 5) {
          mySql = new MySqlWrapperUniversal(args[0], uint.Parse(args[1]), args[2], args[3]);
          first = 4;
        } else {
          Console.WriteLine("usage: CWrappersExample (<host> <port> <user> <password> | --embedded <data folder>) <sql> [<sql> ...]");
          return 1;
        }
      } catch (MySqlException e) {
        Console.WriteLine("cannot connect: " + e.ErrorCode + " " + e.Message);
        return 2;
      } catch (Exception e) {
        Console.WriteLine("cannot connect: " + e.Message.Trim());
        return 2;
      }

      // Every return inside this block, including the return of 3 from the catch, still disposes
      // mySql.
      using (mySql) {
        Console.WriteLine("server " + mySql.getVersion());
        try {
          // The loop stops one short of the end so that the last argument is left for
          // executeQuery. With a single statement the loop does not run at all.
          for (int i = first; i < args.Length - 1; i++)
            Console.WriteLine(mySql.executeNonQuery(args[i], null) + " rows affected");
          Query query = mySql.executeQuery(args[args.Length - 1], null);
          while (mySql.readNextRow(ref query)) {
            string[] values = new string[query.fieldCount];
            for (int column = 0; column < values.Length; column++)
              values[column] = mySql.isNull(column, query) ? "NULL" : mySql.readUTF8String(column, query);
            Console.WriteLine(string.Join("\t", values));
          }
          mySql.freeResultSet(query);
        } catch (MySqlException e) {
          Console.WriteLine("error " + e.ErrorCode + ": " + e.Message);
          return 3;
        }
      }
      return 0;
    }
  }
}
