/*
 * Integration tests for the web service layer: file logging, the monthly request log, the web
 * method envelope's parameter and error handling, binary round trips of result structs, search
 * over the tiny atlas, conversion of user-drawn objects, atlas statistics, and file download and
 * save. Tests that use MySQL call TestAtlas.Load first, which sets the DataAccess connection and
 * makes sure the atlas exists. Tests that log set the static Log.folder to a new temporary folder,
 * so the dated files they read hold only their own lines. Call runs a delegate through
 * CallWebMethod, so each error case can be checked by its result code alone.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using BrateVan.CWrappers.MySql;
using BrateVan.DataManager;
using BrateVan.Public;
using BrateVan.Routing;
using BrateVan.Structs;
using BrateVan.StyleStructs;
using BrateVan.Utils;
using BrateVan.WebServicesBase;
using Xunit;

namespace BrateVan.Tests
{
  public class WebServicesTests
  {
    static string Today(string name) {
      // Builds the path of today's log file of one kind, named kind-yyyy-MM-dd.txt in the current
      // Log.folder. It has to match the names Log writes, or the reads below find no file.
      return Path.Combine(Log.folder, name + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
    }

    [Fact]
    public void LogWritesDatedFilesAndRemovesOldOnes() {
      Log.folder = TestSettings.NewFolder();
      Log.writeInfo("hello info");
      Log.writeWarning("careful");
      Log.writeError(new InvalidOperationException("boom"));
      Assert.Contains("hello info", File.ReadAllText(Today("InfoLog")));
      Assert.Contains("careful", File.ReadAllText(Today("WarningLog")));
      Assert.Contains("boom", File.ReadAllText(Today("ErrorLog")));

      // Both files are made three days old. With a limit of 2, the test expects only the log-named
      // file to be deleted and the cleanup to be logged as info.
      string old = Path.Combine(Log.folder, "InfoLog-2000-01-01.txt");
      File.WriteAllText(old, "old");
      File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
      string other = Path.Combine(Log.folder, "notes.txt");
      File.WriteAllText(other, "not a log");
      File.SetLastWriteTime(other, DateTime.Now.AddDays(-3));
      Log.RemoveOldFiles(2);
      Assert.False(File.Exists(old));
      Assert.True(File.Exists(other));
      Assert.Contains("logs optimized", File.ReadAllText(Today("InfoLog")));
    }

    [Fact]
    public void RequestLogGoesToMonthlyTable() {
      TestAtlas.Load();
      Log.folder = TestSettings.NewFolder();
      // The monthly table name is log_, then the year, then the entry at index month−1 of MONTHS.
      string table = "log_" + DateTime.Now.Year + CommonUtils.MONTHS[DateTime.Now.Month - 1];
      LogManager manager = new LogManager();
      using (BrateVan.DataAccess.DataAccess dataAccess = new BrateVan.DataAccess.DataAccess()) {
        // Dropping the table first makes the counts below depend only on the three requests
        // written here.
        dataAccess.mySql.executeNonQuery("DROP TABLE IF EXISTS " + table, "_bratevan");
        Log.writeInfo("getMap", "alice", "127.0.0.1", "testatlas", 200, null, 15, new[] { new NameValue("zoom", 3), new NameValue("filter", null) });
        Log.writeInfo("getMap", "alice", "127.0.0.1", "testatlas", 400, "bad", 2, null);
        Log.writeInfo("search", "bob", "127.0.0.1", null, 200, null, 7, new[] { new NameValue("phrase", "") });
        new LogManager(); // another manager keeps the queued requests
        // The first manager still writes all three queued rows, creating the monthly table, as the
        // checks below show.
        manager.flushRequests();

        DataManager.DataManager dataManager = new DataManager.DataManager(dataAccess.mySql);
        Assert.True(dataManager.tableExists("_bratevan", table));
        // The month argument is the current month minus one. The first user made two requests, one
        // of which failed with 400; the second user made one.
        Assert.Equal(2, manager.getRequestsPerMonth(dataManager, dataAccess, "alice", (byte)(DateTime.Now.Month - 1)));
        Assert.Equal(1, manager.getRequestsPerMonth(dataManager, dataAccess, "bob", (byte)(DateTime.Now.Month - 1)));
        // Parameters are stored as name and value lines ending in CRLF. A null value becomes NULL,
        // and an empty string becomes N/A.
        Assert.Equal("zoom\r\n3\r\nfilter\r\nNULL\r\n", dataAccess.mySql.ExecuteScalar<string>("SELECT parameters FROM " + table + " WHERE time_taken = 15", "_bratevan"));
        Assert.Equal("phrase\r\nN/A\r\n", dataAccess.mySql.ExecuteScalar<string>("SELECT parameters FROM " + table + " WHERE user_name = 'bob'", "_bratevan"));
        // getSelectQuery gives a query over the table that can be wrapped as a subquery; counting
        // its rows gives the three requests.
        Assert.Equal(3, dataAccess.mySql.ExecuteScalar("SELECT COUNT(*) FROM (" + LogRequest.getSelectQuery("_bratevan", table) + ") logged", null));
      }
      // The file log also gets a tab-separated line with the method, user, atlas and name:value
      // parameters.
      Assert.Contains("\tgetMap\talice\ttestatlas\tzoom:3", File.ReadAllText(Today("InfoLog")));
    }

    static WebMethodResult Call(WebMethodEnvelope.WebMethodProcedure procedure, params NameValue[] parameters) {
      Log.folder = TestSettings.NewFolder();
      // Passes this helper as the reported method, with "client" and the given parameters. Logging
      // goes to a new folder on every call.
      return new WebMethodEnvelope().CallWebMethod(MethodBase.GetCurrentMethod(), "client", parameters, procedure);
    }

    [Fact]
    public void WebMethodEnvelopeShiftsTimesAndMapsErrors() {
      // The "timezone" parameter is 2. The procedure expects to see the sent time shifted by −(2 +
      // local UTC offset) hours, so with a local offset of 1 a 12:00 value arrives as 09:00. The
      // returned value is shifted back, so the result equals the sent time again.
      DateTime sent = new DateTime(2026, 5, 1, 12, 0, 0);
      DateTime seen = DateTime.MinValue;
      WebMethodResult result = Call(parameters => {
        NameValueWrapper wrapper = new NameValueWrapper(parameters.Parameters);
        seen = wrapper.Get<DateTime>("when");
        return seen;
      }, new NameValue("timezone", 2), new NameValue("when", sent));
      // .Hours keeps only the whole-hour part of the local offset.
      int utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
      Assert.Equal(200, result.resultCode);
      Assert.Equal(sent.AddHours(-2 - utcOffset), seen);
      Assert.Equal(sent, result.result);

      // A missing parameter gives 400. MySQL 1451 and a record that was not updated give 202. A
      // MySqlException with code 501 passes both its code and its message through. Code 1040 and
      // an unrelated exception give 500, and 1146 gives 400.
      Assert.Equal(400, Call(parameters => new NameValueWrapper(parameters.Parameters).Get<int>("missing")).resultCode);
      Assert.Equal(202, Call(parameters => { throw new MySqlException(1451, "db", "DELETE", "referenced"); }).resultCode);
      Assert.Equal(202, Call(parameters => { throw new SqlRecordHasNotBeenUpdatedException("changed"); }).resultCode);
      WebMethodResult invalid = Call(parameters => { throw new MySqlException(501, "db", "q", "invalid query"); });
      Assert.Equal(501, invalid.resultCode);
      Assert.Equal("invalid query", invalid.result);
      Assert.Equal(500, Call(parameters => { throw new MySqlException(1040, "db", "q", "too many connections"); }).resultCode);
      Assert.Equal(400, Call(parameters => { throw new MySqlException(1146, "db", "q", "no table"); }).resultCode);
      Assert.Equal(500, Call(parameters => { throw new InvalidOperationException("broken"); }).resultCode);
    }

    static T RoundTrip<T>(T value) {
      // Serializes into memory and deserializes again, so the returned object is rebuilt from
      // serialized state only.
      BinaryFormatter formatter = new BinaryFormatter();
      using (MemoryStream stream = new MemoryStream()) {
        formatter.Serialize(stream, value);
        // Rewinds to the start before reading back what was just written.
        stream.Position = 0;
        return (T)formatter.Deserialize(stream);
      }
    }

    [Fact]
    public void MapStructsSerializeRoundTrip() {
      MapStruct map = new MapStruct();
      map.atlasId = "testatlas";
      map.binaryData = new byte[] { 1, 2, 3 };
      map.pictureType = new PictureTypeStruct { format = BrateVan.CWrappers.PictureFormatEnum.PNG, quality = 90 };
      map.pixelRatio = 2.5;
      map.visibleRectangle = new MapClipRectangleStruct(1, 2, 3, 4, CoordTypeEnum.INTERNAL);
      map.displayedIcons = new[] { new IconGroupStruct { tableName = "towns", displayedIcons = new[] { new IconStruct { id = 7, description = "Brno" } } } };
      // MapStruct has its own Serialize and Deserialize pair, checked here down to the nested icon
      // groups.
      MapStruct back = MapStruct.Deserialize(map.Serialize());
      Assert.Equal("testatlas", back.atlasId);
      Assert.Equal(new byte[] { 1, 2, 3 }, back.binaryData);
      Assert.Equal(BrateVan.CWrappers.PictureFormatEnum.PNG, back.pictureType.format);
      Assert.Equal(4, back.visibleRectangle.yMax);
      Assert.Equal("Brno", back.displayedIcons[0].displayedIcons[0].description);

      Atlas atlas = new Atlas { atlasId = "testatlas", unitsPerDegree = 1e6 };
      // Even with empty rectangles, AtlasInfo must bring back its atlas and its x and y of 11 and
      // 22.
      AtlasInfo info = RoundTrip(new AtlasInfo(atlas, new MapClipRectangleStruct(), new MapClipRectangleStruct(), new MapClipRectangleStruct(), 11, 22));
      Assert.Equal("testatlas", info.atlas.atlasId);
      Assert.Equal(11, info.x);
      Assert.Equal(22, info.y);

      Assert.Null(RoundTrip(new NameValue("empty", null)).Value);
      CompleteRoutingResult route = RoundTrip(new CompleteRoutingResult("testatlas", new[] { new RouteItineraryItem { description = "turn left", length = 120 } },
        "guid", 1, 2, 3, 4, new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
      // An end time one day after the Unix epoch, given in UTC, is held as 86400 seconds.
      Assert.Equal(86400, route.endTime);
      Assert.Equal("turn left", route.RouteItinerary[0].description);
    }

    static ResultsetStruct[] Resultsets(WebMethodResult result) {
      // Any code other than 200 fails the test here, before result is cast to a resultset array.
      Assert.Equal(200, result.resultCode);
      return (ResultsetStruct[])result.result;
    }

    [Fact]
    public void SearchFindsInTinyAtlas() {
      TestAtlas.Load();
      using (BrateVan.DataAccess.DataAccess dataAccess = new BrateVan.DataAccess.DataAccess()) {
        MainComponent main = new MainComponent(dataAccess);
        Search search = new Search(main);
        // Point 100,100 lies in entity 1's outer square. Point 1000,1000 lies inside its flagged
        // inner ring and counts as outside. Point 3000,3000 lies between the two towns. Entity 2
        // is checked with PHI_LAMBDA coordinates, and an unknown atlas gives 400.
        Assert.Equal(true, search.isInsidePolygon(TestAtlas.Id, 100, 100, CoordTypeEnum.INTERNAL, 10, 1).result);
        Assert.Equal(false, search.isInsidePolygon(TestAtlas.Id, 1000, 1000, CoordTypeEnum.INTERNAL, 10, 1).result);
        Assert.Equal(false, search.isInsidePolygon(TestAtlas.Id, 3000, 3000, CoordTypeEnum.INTERNAL, 10, 1).result);
        Assert.Equal(true, search.isInsidePolygon(TestAtlas.Id, 5000, 5000, CoordTypeEnum.PHI_LAMBDA, 10, 2).result);
        Assert.Equal(400, search.isInsidePolygon("nowhere", 0, 0, CoordTypeEnum.INTERNAL, 10, 1).resultCode);

        ResultsetStruct nearest = Resultsets(search.nearestFromPoint(TestAtlas.Id, 10, 0, true, new[] { "towns" }, 0, 0,
          new NearestFromPointStruct(4900, 4900, CoordTypeEnum.INTERNAL)))[0];
        // From 4900,4900, entity 2 at 5000,5000 is nearer than entity 1 at 1000,1000, so the rows
        // come back as 2 then 1. Each row carries the bound town's name and its entity's x.
        Assert.Equal(new[] { 2, 1 }, Array.ConvertAll(nearest.rowStructs, row => row.recordId));
        Assert.Equal("Praha Centre", nearest.rowStructs[0].description);
        Assert.Equal(5000, nearest.rowStructs[0].x);
        Assert.Equal(10, nearest.subLayerId);
        // With false and 1 in place of the sixth argument's 0, the search from the origin returns
        // exactly one row.
        Assert.Single(Resultsets(search.nearestFromPoint(TestAtlas.Id, 10, 0, false, new[] { "towns" }, 1, 0,
          new NearestFromPointStruct(0, 0, CoordTypeEnum.INTERNAL)))[0].rowStructs);

        Atlas atlas;
        Assert.True(main.getAtlasById(TestAtlas.Id, out atlas));
        // The test expects the partial phrase brn to find record 1 with its entity's x of 1000.
        RowStruct found = Resultsets(search.fulltextSearch(atlas, 10, 0, true, new[] { "towns" }, "brn", null))[0].rowStructs[0];
        Assert.Equal(1, found.recordId);
        Assert.Equal(1000, found.x);
        // An empty phrase is rejected with 400.
        Assert.Equal(400, search.fulltextSearch(atlas, 10, 0, true, new[] { "towns" }, "", null).resultCode);
        // Both town names contain centre; with the level code given, the first row returned is the
        // Brno one.
        ResultsetStruct levelled = Resultsets(search.fulltextSearch(atlas, 1, 0, false, new[] { "towns" }, "centre", "CZ.JM.BRNO"))[0];
        Assert.Equal("Brno Centre", levelled.rowStructs[0].description);

        // Two address rows share the street prefix and the town. With 1 as the second argument,
        // only one row comes back and hasMoreRecords is set; columnValues[1] holds that row's
        // number, 12.
        WebMethodResult addressResult = search.addressSearch(atlas, 1, 0, false, 0, 0, '\0', "Main", null, null, "Brno", null, null, null,
          ResultAddressPartEnum.ADDRESS, AddressSearchPrecisionEnum.BEGINS_WITH);
        ResultsetStruct addresses = (ResultsetStruct)addressResult.result;
        Assert.Single(addresses.rowStructs);
        Assert.True(addresses.hasMoreRecords);
        Assert.Equal("12", addresses.rowStructs[0].columnValues[1]);
        // With every address part null, the search is rejected with 400.
        Assert.Equal(400, search.addressSearch(atlas, 1, 0, false, 0, 0, '\0', null, null, null, null, null, null, null,
          ResultAddressPartEnum.ADDRESS, AddressSearchPrecisionEnum.EXACT).resultCode);

        // Entity 2 on sublayer 10 resolves through data_bindings to the Praha Centre town row.
        // Changing the second argument from 1 to 2 gives 400.
        ResultsetStruct record = (ResultsetStruct)search.getDataForGraphicsEntity(atlas, 1, 10, 2).result;
        Assert.Equal("Praha Centre", record.rowStructs[0].columnValues[1]);
        Assert.Equal(400, search.getDataForGraphicsEntity(atlas, 2, 10, 2).resultCode);

        // Reads the shared fulltext table and reports the source atlas, record id, position and
        // stored bounding box of the match.
        RowStruct multi = Resultsets(new MultiAtlasSearch(main).fulltextSearch(atlas, 10, 0, true, new[] { "fulltext" }, "brno", null))[0].rowStructs[0];
        Assert.Equal(TestAtlas.Id, multi.originalAtlasId);
        Assert.Equal(1, multi.recordId);
        Assert.Equal(1000, multi.x);
        Assert.Equal(2000, multi.yMax);
      }
    }

    [Fact]
    public void UserObjectsBecomeEntitiesAndStyles() {
      // The atlas origin is 16000000,49000000, with 1000 units per degree. The clip is 100 by 100
      // pixels at 500,500, with 2 internal units per pixel.
      Atlas atlas = new Atlas { atlasId = "a", originLambda = 16000000, originPhi = 49000000, unitsPerDegree = 1000 };
      MapClip clip = new MapClip { atlas = atlas, x = 500, y = 500, pixelRatio = 2, width = 100, height = 100 };
      ARGB red = new ARGB(255, 255, 0, 0);
      UserDefinedLine line = new UserDefinedLine { vertices = new[] { 16000000, 49000000, 16100000, 49200000 }, coordType = CoordTypeEnum.PHI_LAMBDA, width = 3, borderWidth = 1, color = red };
      UserDefinedPolygon polygon = new UserDefinedPolygon { vertices = new[] { 0, 0, 10, 0, 10, 10 }, coordType = CoordTypeEnum.SCREEN, x = 50, y = 50 };
      UserDefinedText text = new UserDefinedText { text = "Hi", fontSize = 10, x = 7, y = 8, coordType = CoordTypeEnum.INTERNAL, fontFlags = (byte)FontFlagsEnum.FONT_BOLD, fontColor = red };
      UserDefinedBitmap bitmap = new UserDefinedBitmap { width = 6, height = 8, x = 100, y = 100, binaryData = new byte[] { 1 } };
      uint styleId = 40;
      AbstractEntity[] entities;
      AbstractStyle[] styles;
      // Each of the four objects takes one style id, in input order, so styleId goes from 40 to 44
      // and the bitmap gets 43.
      Assert.Equal(ResultInfo.RESULT_OK, UserObjects.convertToAbstractEntities(new AbstractUserDefinedEntity[] { line, polygon, text, bitmap }, clip, ref styleId, out entities, out styles).resultCode);
      Assert.Equal(44u, styleId);

      LineEntity lineEntity = (LineEntity)entities[0];
      // The line's vertices lie 100000 and 200000 past the origin, and at 1000 units per degree
      // they become 100 and 200. The bounds are expected to grow by 4, its width 3 plus border 1,
      // giving an xMin of -4 and a yMax of 204.
      Assert.Equal(new[] { 0, 0, 100, 200 }, lineEntity.vectors[0].data);
      Assert.Equal(-4, lineEntity.xMin);
      Assert.Equal(204, lineEntity.yMax);
      Assert.Equal(40u, styles[0].styleID);
      Assert.Equal(red, ((LineStyle)styles[0]).color);
      // Screen x 0 and 10 become 400 and 420, and screen y 0 and 10 become 600 and 580. That is
      // two internal units per pixel, with y flipped.
      Assert.Equal(new[] { 400, 600, 420, 600, 420, 580 }, ((PolygonEntity)entities[1]).vectors[0].data);
      // The text is stored as UTF-16 bytes, and its bold flag moves into the text style.
      Assert.Equal(Encoding.Unicode.GetBytes("Hi"), ((SimpleTextEntity)entities[2]).text);
      Assert.Equal((byte)FontFlagsEnum.FONT_BOLD, ((TextStyle)styles[2]).styleFlags);
      Assert.Equal(105, entities[3].xMax);
      Assert.Equal(43u, entities[3].styleId);
      // The int at byte offset 5 of a serialized style equals the length of the whole serialized
      // style.
      Assert.Equal(styles[3].ToBytes().Length, BitConverter.ToInt32(styles[3].ToBytes(), 5));

      // converted again, as a service does each time it draws them: the same entities
      Assert.Equal(ResultInfo.RESULT_OK, UserObjects.convertToAbstractEntities(new AbstractUserDefinedEntity[] { line, polygon }, clip, ref styleId, out entities, out styles).resultCode);
      Assert.Equal(new[] { 0, 0, 100, 200 }, ((LineEntity)entities[0]).vectors[0].data);
      Assert.Equal(new[] { 400, 600, 420, 600, 420, 580 }, ((PolygonEntity)entities[1]).vectors[0].data);
    }

    [Fact]
    public void StatisticsCountTinyAtlas() {
      TestAtlas.Load();
      using (BrateVan.DataAccess.DataAccess dataAccess = new BrateVan.DataAccess.DataAccess()) {
        // Array.Find gives null if the test atlas is not listed, and the next statement then
        // throws instead of asserting.
        AtlasStatistics atlas = Array.Find(new GeneralStatistics(dataAccess).AtlasStatistics, statistics => statistics.Name == TestAtlas.Id);
        Assert.Equal("Towns", atlas.LayerStatistics[0].Name);
        SubLayerStatistics subLayer = atlas.LayerStatistics[0].SubLayerStatistics[0];
        Assert.Equal("Town areas", subLayer.Name);
        // Sublayer 10 holds the two polygon entities that TestAtlas inserts.
        Assert.Equal(AbstractEntity.POLYGON, subLayer.EntityTypeId);
        Assert.Equal(2, subLayer.EntityCount);
      }
    }

    [Fact]
    public void FileUtilsDownloadsAndSaves() {
      // Binding to port 0 yields a free port, which is released so the HttpListener can take it.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      Thread server = new Thread(() => {
        // The server answers exactly four requests, one accepted download and three refused ones,
        // then its thread ends so Join can return.
        for (int i = 0; i < 4; i++) {
          HttpListenerContext context = listener.GetContext();
          // The content type depends on the path: .png gets image/png and anything else gets
          // text/html. The body bytes are the same either way.
          context.Response.ContentType = context.Request.Url.AbsolutePath.EndsWith(".png") ? "image/png" : "text/html";
          byte[] body = { 137, 80, 78, 71 };
          context.Response.OutputStream.Write(body, 0, body.Length);
          context.Response.Close();
        }
      });
      server.Start();
      string archive = TestSettings.NewFolder();
      // Only image/png is accepted, and it is saved with a .png extension; a text/html reply is
      // refused with an exception.
      NameValueCollection types = new NameValueCollection { { "image/png", ".png" } };
      string file = FileUtils.DownloadFile("client", "http://127.0.0.1:" + port + "/maps/tile.png", archive, types);
      Exception wrongType = null;
      for (int i = 0; i < 3; i++) // a refused download gives its connection back, so the next one goes through
        wrongType = Assert.Throws<Exception>(() => FileUtils.DownloadFile("client", "http://127.0.0.1:" + port + "/page", archive, types));
      server.Join();
      listener.Stop();
      Assert.Equal(archive, Path.GetDirectoryName(file));
      // The saved name starts with the client name and ends with the file name from the URL, in
      // the archive folder.
      Assert.StartsWith("client_", Path.GetFileName(file));
      Assert.EndsWith("_tile.png", file);
      Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(file));
      Assert.Contains("MIME type is incorrect", wrongType.Message);

      // SaveFile returns the path it wrote, and that file holds exactly the given bytes.
      string saved = FileUtils.SaveFile("client", "notes.txt", new byte[] { 1, 2 }, archive);
      Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(saved));
    }
  }
}
