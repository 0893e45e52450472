/*
 * Opens one BrateVan.DataAccess.DataAccess and acts on the first argument. load-demo reads
 * sql/atlas.sql from beside the executable, recreates demoatlas, and runs that schema in both
 * demoatlas and fulltextatlas. It then fills demoatlas with one layer, one sublayer, two entities
 * and a towns table bound to that sublayer. search looks the atlas up through MainComponent and
 * prints the rows of a fulltext search in one table. statistics prints the entity count of every
 * sublayer that GeneralStatistics reports. Any other command or argument count prints the usage
 * and returns 1.
 */
using System;
using System.IO;
using BrateVan.Public;
using BrateVan.Structs;
using BrateVan.WebServicesBase;

namespace WebServicesExample
{
  /// <summary>
  /// example of BrateVan.WebServicesBase: loads a demo atlas, searches an atlas's data table and counts its entities
  /// </summary>
  /// <example>mono WebServicesExample.exe load-demo</example>
  /// <example>mono WebServicesExample.exe search demoatlas towns brno</example>
  /// <example>mono WebServicesExample.exe statistics</example>
  class Program
  {
    static int Main(string[] args) {
      string command = args.Length > 0 ? args[0] : "";
      // The using block disposes dataAccess before each return. It is also disposed before the
      // usage line is printed.
      using (BrateVan.DataAccess.DataAccess dataAccess = new BrateVan.DataAccess.DataAccess()) {
        if (command == "load-demo") {
          string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "atlas.sql"));
          // Dropping the database and then creating it means a repeated load-demo starts from an
          // empty demoatlas.
          dataAccess.mySql.executeScript("DROP DATABASE IF EXISTS demoatlas; CREATE DATABASE demoatlas CHARACTER SET utf8", null);
          dataAccess.mySql.executeScript(schema, "demoatlas");
          dataAccess.mySql.executeScript(schema, "fulltextatlas");
          // REPLACE rather than INSERT means a second run overwrites a row in _bratevan.atlases
          // that has the same key, instead of failing on it.
          dataAccess.mySql.executeScript(@"REPLACE INTO _bratevan.atlases VALUES ('demoatlas', 'demoatlas', 0, 0, 1000000, 0.11);
            INSERT INTO layers VALUES (1, 'Towns');
            INSERT INTO sublayers VALUES (1, 1, 'Town centres', 'town_centres', 4);
            INSERT INTO entities VALUES (1, 1, 1, 16607000, 49195000, 16607000, 49195000, 16607000, 49195000, NULL),
              (1, 2, 2, 14421000, 50087000, 14421000, 50087000, 14421000, 50087000, NULL);
            CREATE TABLE towns (id INT PRIMARY KEY, name VARCHAR(255), FULLTEXT KEY (name));
            INSERT INTO towns VALUES (1, 'Brno'), (2, 'Praha');
            INSERT INTO data_bindings VALUES ('town_centres', 'towns');
            INSERT INTO table_descriptions VALUES ('towns', 'Towns', 100, 1, 'name')", "demoatlas");
          Console.WriteLine("demo atlas 'demoatlas' loaded");
          return 0;
        }

        // Exactly four arguments are needed: the command, the atlas id, the table name and the
        // phrase.
        if (command == "search" && args.Length == 4) {
          MainComponent main = new MainComponent(dataAccess);
          Atlas atlas;
          if (!main.getAtlasById(args[1], out atlas)) {
            Console.WriteLine("atlas '" + args[1] + "' was not found");
            return 2;
          }
          WebMethodResult result = new Search(main).fulltextSearch(atlas, 20, 0, true, new[] { args[2] }, args[3], null);
          // result.result is cast to ResultsetStruct[] only after resultCode shows success.
          if (result.resultCode != WebMethodResult.RESULT_OK) {
            Console.WriteLine("error " + result.resultCode + ": " + result.errorDescription);
            return 3;
          }
          // Coordinates are divided by 1e6 for printing, so a stored longitude of 16607000 prints
          // as 16.607.
          foreach (ResultsetStruct resultset in (ResultsetStruct[])result.result)
            foreach (RowStruct row in resultset.rowStructs)
              Console.WriteLine(row.recordId + "\t" + row.description + "\tlongitude " + row.longitude / 1e6 + ", latitude " + row.latitude / 1e6);
          return 0;
        }

        if (command == "statistics") {
          // The ?? operator turns a null LayerStatistics into an empty array, so that atlas prints
          // nothing instead of throwing a NullReferenceException.
          foreach (AtlasStatistics atlas in new GeneralStatistics(dataAccess).AtlasStatistics)
            foreach (LayerStatistics layer in atlas.LayerStatistics ?? new LayerStatistics[0])
              foreach (SubLayerStatistics subLayer in layer.SubLayerStatistics)
                Console.WriteLine(atlas.Name + "\t" + layer.Name + "\t" + subLayer.Name + "\t" + subLayer.EntityCount + " entities");
          return 0;
        }
      }
      Console.WriteLine("usage: WebServicesExample (load-demo | search <atlas> <table> <phrase> | statistics)");
      return 1;
    }
  }
}
