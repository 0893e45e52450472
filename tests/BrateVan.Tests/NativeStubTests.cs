/*
 * Exercises the native renderer, routing and resource-store wrappers. StyledKlingon opens the
 * renderer's protected style calls, which take styles serialized by LineStyle.ToBytes and packed
 * back to back. The routing test builds a small graph, then checks routes and lengths as width and
 * turn restrictions are added, saved, reopened and removed. RdalWrapper is checked for storing and
 * listing resources as files under a root folder.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using BrateVan.CWrappers;
using BrateVan.Structs;
using BrateVan.StyleStructs;
using Xunit;

namespace BrateVan.Tests
{
  public unsafe class NativeStubTests
  {
    /// <summary>
    /// the renderer's style calls are open to subclasses
    /// </summary>
    class StyledKlingon : KlingonWrapper
    {
      public static ResultInfo Add(int count, byte[] styles) { return KlAddStyle(count, styles); }
      public static ResultInfo Remove(int id) { return KlRemStyle(id); }
      public static ResultInfo RemoveAll() { return KlRemAllStyles(); }
    }

    /// <summary>
    /// One serialized line style whose id is the given id; nothing else is set.
    /// </summary>
    static byte[] Style(uint id) {
      return new LineStyle { styleID = id }.ToBytes();
    }

    [Fact]
    public void KlingonDrawsBitmapOfAskedSizeAndBackground() {
      KlingonWrapper klingon = new KlingonWrapper();
      // Asks for a 40 by 30 bitmap; the background bytes are alpha, red, green, blue, as the check
      // of the bottom-right pixel (39, 29) shows.
      IntPtr hBmp = klingon.drawMapToBmp(null, 0, 1.0, 40, 30, 1, null, null, 0, KlingonWrapper.RENDER_DEFAULT, new byte[] { 255, 10, 20, 30 });
      Assert.NotEqual(IntPtr.Zero, hBmp);
      BitmapWithHandle bitmap = new BitmapWithHandle(hBmp);
      Assert.Equal(new Size(40, 30), bitmap.bitmap.Size);
      Assert.Equal(Color.FromArgb(255, 10, 20, 30), bitmap.bitmap.GetPixel(39, 29));
      bitmap.Dispose();
      // Dispose releases the bitmap and sets the field to null.
      Assert.Null(bitmap.bitmap);
      // A width of 0 yields no bitmap, IntPtr.Zero.
      Assert.Equal(IntPtr.Zero, klingon.drawMapToBmp(null, 0, 1.0, 0, 30, 1, null, null, 0, KlingonWrapper.RENDER_DEFAULT, new byte[] { 255, 0, 0, 0 }));
      // no background colour: the default, white
      bitmap = new BitmapWithHandle(klingon.drawMapToBmp(null, 0, 1.0, 4, 3, 1, null, null, 0, KlingonWrapper.RENDER_DEFAULT, null));
      Assert.Equal(Color.FromArgb(255, 255, 255, 255), bitmap.bitmap.GetPixel(3, 2));
      bitmap.Dispose();
      klingon.finalize();
    }

    [Fact]
    public void KlingonKeepsAndRemovesStyles() {
      Assert.Equal(ResultInfo.RESULT_OK, StyledKlingon.Add(1, Style(5)).resultCode);
      Assert.Equal(ResultInfo.RESULT_OK, StyledKlingon.Remove(5).resultCode);
      ResultInfo missing = StyledKlingon.Remove(5);
      // Removing a style that is already gone reports bad request with a description naming the
      // id.
      Assert.Equal(ResultInfo.RESULT_BAD_REQUEST, missing.resultCode);
      Assert.Equal("style 5 not found", missing.errorDescription);

      byte[] first = Style(6), second = Style(7), both = new byte[first.Length + second.Length];
      first.CopyTo(both, 0);
      second.CopyTo(both, first.Length);
      // The count tells the renderer how many serialized styles follow in the buffer.
      Assert.Equal(ResultInfo.RESULT_OK, StyledKlingon.Add(2, both).resultCode);
      Assert.Equal(ResultInfo.RESULT_OK, StyledKlingon.Remove(7).resultCode);
      Assert.Equal(ResultInfo.RESULT_OK, StyledKlingon.RemoveAll().resultCode);
      // RemoveAll also removed style 6, so removing it now fails.
      Assert.Equal(ResultInfo.RESULT_BAD_REQUEST, StyledKlingon.Remove(6).resultCode);
    }

    static VirtualCar Car(ushort width) {
      // Width is what the edge restriction below compares; the speed and consumption arrays hold
      // eight entries each.
      return new VirtualCar { width = width, avg_speed = new byte[8], consumption = new float[8] };
    }

    static uint[] Route(PicardWrapper picard, IntPtr graph, uint from, uint to, VirtualCar car, out double length) {
      RouteItem[] items;
      // Shortest-path A* between two vertices; the route is reduced to its edge ids.
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.algorithmAStar(graph, from, to, car, OptimizationTypeEnum.SHORTEST, 1, out items, out length, false).error);
      return Array.ConvertAll(items, item => item.edgeId);
    }

    [Fact]
    public void PicardRoutesOverBuiltGraph() {
      PicardWrapper picard = new PicardWrapper();
      IntPtr graph;
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.createNewGraph(out graph).error);
      // A(0,0) - B(300,0) - C(300,400), and A - C straight
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.addEdgeByCoords(graph, 0, 0, 300, 0, 1, 0, 1, 0, 50, 0).error);
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.addEdgeByCoords(graph, 300, 0, 300, 400, 2, 0, 1, 0, 50, 0).error);
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.addEdgeByCoords(graph, 0, 0, 300, 400, 3, 0, 1, 0, 50, 0).error);
      // A zero graph handle is refused as a bad request.
      Assert.Equal(StatusInfoManaged.BAD_REGUEST, picard.addEdgeByCoords(IntPtr.Zero, 0, 0, 1, 1, 4, 0, 1, 0, 50, 0).error);
      uint a, c;
      picard.getVertexByCoords(graph, 0, 0, out a);
      picard.getVertexByCoords(graph, 300, 400, out c);

      double length;
      Assert.Equal(new uint[] { 3 }, Route(picard, graph, a, c, Car(250), out length));
      Assert.Equal(500, length);

      // After this restriction on edge 3 a 250-wide car goes round by edges 1 and 2, 300 + 400 =
      // 700, while a 150-wide car still takes edge 3.
      picard.addRestriction(graph, 3, 200, 0, 0);
      Assert.Equal(new uint[] { 1, 2 }, Route(picard, graph, a, c, Car(250), out length));
      Assert.Equal(700, length);
      Assert.Equal(new uint[] { 3 }, Route(picard, graph, a, c, Car(150), out length));

      string file = Path.Combine(TestSettings.NewFolder(), "graph.pcrd");
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.saveGraph(graph, file).error);
      picard.closeGraph(ref graph);
      // The restriction survives saving and reopening, so the wide car still avoids edge 3.
      Assert.Equal(StatusInfoManaged.RESULT_OK, picard.openGraph(file, GraphMode.EDITABLE, out graph).error);
      Assert.Equal(new uint[] { 1, 2 }, Route(picard, graph, a, c, Car(250), out length));

      byte category, speed;
      float weight;
      short flags;
      uint routeName;
      picard.getEdgeAttributes(graph, 3, out category, out weight, out flags, out speed, out routeName);
      // The restriction shows up as the RESTRICTIONS flag; removing it clears the flags to 0, and
      // a second removal finds nothing and gives 404.
      Assert.Equal((short)EdgeFlagsEnum.RESTRICTIONS, flags);
      picard.removeRestriction(graph, 3);
      picard.getEdgeAttributes(graph, 3, out category, out weight, out flags, out speed, out routeName);
      Assert.Equal(0, flags);
      Assert.Equal(new uint[] { 3 }, Route(picard, graph, a, c, Car(250), out length));
      Assert.Equal(404, picard.removeRestriction(graph, 3).error);

      // D(700,400): C - D, and D -> B one way; the turn from A - C to C - D is forbidden, so the route to D turns at B
      picard.addEdgeByCoords(graph, 300, 400, 700, 400, 4, 0, 1, 0, 50, 0);
      picard.addEdgeByCoords(graph, 700, 400, 300, 0, 7, 0, 1, (short)EdgeFlagsEnum.POSITIVE, 50, 0);
      uint d;
      picard.getVertexByCoords(graph, 700, 400, out d);
      // A to D over edges 3 and 4 is 500 + 400 = 900.
      Assert.Equal(new uint[] { 3, 4 }, Route(picard, graph, a, d, Car(250), out length));
      picard.addRestriction(graph, 3, 4);
      // With the turn from 3 to 4 forbidden the route becomes 300 + 400 + 400 = 1100; A-B-D over
      // edge 7 would be about 866, but edge 7 only runs from D to B.
      Assert.Equal(new uint[] { 1, 2, 4 }, Route(picard, graph, a, d, Car(250), out length));
      Assert.Equal(1100, length);

      RouteItem[] reach;
      // Within 350 from A only edge 1 (300) fits: edge 3 is 500, going on past B needs 700 via
      // edge 2, and edge 7 runs only toward B.
      picard.algorithmRange(graph, a, Car(0), out reach, 350, false);
      Assert.Equal(new uint[] { 1 }, Array.ConvertAll(reach, item => item.edgeId));
      picard.closeGraph(ref graph);
      // A missing graph file reports 404.
      Assert.Equal(404, picard.openGraph(file + ".missing", out graph).error);
    }

    [Fact]
    public void RdalStoresAndListsResources() {
      string root = Path.Combine(TestSettings.NewFolder(), "store");
      // The asserts expect 1 from this first init and 0 from the init after killRDAL.
      Assert.Equal(1, RdalWrapper.initRDAL(root, 0));
      byte[] data = { 1, 2, 0, 3 };
      Assert.Equal(0, RdalWrapper.AddResource("icons/a.png", data, (ulong)data.Length));
      // The length argument limits what is stored, here the first two bytes.
      Assert.Equal(0, RdalWrapper.AddResource("icons/b.png", data, 2));
      Assert.Equal(0, RdalWrapper.AddResource("other", data, 1));

      // Names are filtered by the "icons" prefix; null lists all three and an unknown prefix none.
      // Their order is not fixed, hence the sort.
      ArrayList names = RdalWrapper.GetResourceNames("icons");
      names.Sort();
      Assert.Equal(new object[] { "icons/a.png", "icons/b.png" }, names.ToArray());
      Assert.Equal(3, RdalWrapper.GetResourceNames(null).Count);
      // A resource is kept as a file whose path under the root follows its name.
      Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "icons", "a.png")));
      Assert.Empty(RdalWrapper.GetResourceNames("missing"));
      Assert.Equal(0, RdalWrapper.killRDAL());
      Assert.Equal(0, RdalWrapper.initRDAL(Path.Combine(root, "other"), 0));
    }
  }
}
