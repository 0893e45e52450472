/*
 * Unit tests for the utility helpers: a value holder, a singleton, object and exception
 * formatting, a timer, the bracket template builder, a length comparer, a TCP request helper, 2D
 * vector math and a sorted unique int list. Each test builds its inputs inline. Only the TCP test
 * starts a local server thread, which accepts one connection on a free port.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrateVan.Utils;
using BrateVan.Utils.VectorAlgebra2D;
using BrateVan.VectorUtils;
using Xunit;

namespace BrateVan.Tests
{
  public class UtilsTests
  {
    /// <summary>
    /// A plain class with one int and one string property, used to see how ObjectUtility formats a
    /// value and a null.
    /// </summary>
    class Counter { public int Count { get; set; } public string Name { get; set; } }

    [Fact]
    public void HelpersWork() {
      IsSet<int> holder = new IsSet<int>();
      Assert.False(holder.isSet());
      // Assigning even the default 0 counts as set, so isSet follows assignment rather than the
      // value held.
      holder.Value = 0;
      Assert.True(holder.isSet());

      Counter counter = Singleton<Counter>.GetInstance();
      counter.Count = 7;
      // The instance is shared per type, so Count stays 7 for any later code that asks for
      // Counter.
      Assert.Same(counter, Singleton<Counter>.GetInstance());

      Assert.Equal("[Counter Count=7;  Name=null;  ]", ObjectUtility.ToString(counter));
      // A string is formatted by its properties, here only Length, not by its text.
      Assert.Equal("[String Length=2;  ]", ObjectUtility.ToString("ab"));
      Assert.Equal("outer" + Environment.NewLine + "inner" + Environment.NewLine,
        ExceptionUtility.GetFullMessage(new Exception("outer", new Exception("inner"))));

      TimerClass timer = new TimerClass();
      Thread.Sleep(30);
      Assert.InRange(timer.miliseconds, 25, 5000);
      // A timer counts from construction, and start() sets the count back, so right after it the
      // reading is under 25 ms.
      timer.start();
      Assert.InRange(timer.miliseconds, 0, 25);
    }

    [Fact]
    public void CustomStringBuilderEvaluatesConditions() {
      NameValueCollection values = new NameValueCollection { { "radius", "500" }, { "r", "42" } };
      // Each [condition|then:else] block picks a branch, and ~name~ is replaced by that value.
      // With radius 500 the first block gives HID; with 100 it gives RADIUS~r~, which becomes
      // RADIUS42. x is not in the collection, so the second block gives noX both times.
      string syntax = "http://server/api?[radius==\"500\"|HID:RADIUS~r~]&[x|X~x~:noX]";
      Assert.Equal("http://server/api?HID&noX", CustomStringBuilder.buildCustomString(values, syntax));
      values["radius"] = "100";
      Assert.Equal("http://server/api?RADIUS42&noX", CustomStringBuilder.buildCustomString(values, syntax));
    }

    [Fact]
    public void CustomStringBuilderReportsSyntaxErrors() {
      NameValueCollection values = new NameValueCollection();
      // A block without | and a closing bracket with no opening one each throw a plain Exception
      // carrying these messages.
      Assert.Equal("Syntax error (missing |)",
        Assert.Throws<Exception>(() => CustomStringBuilder.buildCustomString(values, "a[radius]")).Message);
      Assert.Equal("Syntax error (check brackets)",
        Assert.Throws<Exception>(() => CustomStringBuilder.buildCustomString(values, "a]b")).Message);
    }

    [Fact]
    public void StringLengthComparerOrdersBothWays() {
      // With true, null comes first, then longer strings before shorter ones, and at equal length
      // the higher character codes first ("abc" before "100", "x" before "9"). False gives exactly
      // the reverse order.
      string[] values = { "abc", "9", "100", "x", null };
      Array.Sort(values, new StringLengthComparer(true));
      Assert.Equal(new[] { null, "abc", "100", "x", "9" }, values);
      Array.Sort(values, new StringLengthComparer(false));
      Assert.Equal(new[] { "9", "x", "100", "abc", null }, values);
      // The comparer takes object arguments, and a non-string one throws ArgumentException.
      Assert.Throws<ArgumentException>(() => new StringLengthComparer(true).Compare("a", 1));
    }

    [Fact]
    public void TcpRequestReadsReplyUpToNul() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      string received = null;
      Thread server = new Thread(() => {
        using (TcpClient client = listener.AcceptTcpClient()) {
          NetworkStream stream = client.GetStream();
          byte[] buffer = new byte[4];
          int read = 0;
          while (read < 4) read += stream.Read(buffer, read, 4 - read);
          received = Encoding.ASCII.GetString(buffer);
          // The reply is 79 ASCII bytes, then a two-byte UTF-8 character, then "pong" and a NUL.
          byte[] reply = Encoding.UTF8.GetBytes(new string('r', 79) + "\u00e9pong\0"); // é: bytes 80 and 81
          stream.Write(reply, 0, reply.Length);
        }
      });
      server.Start();
      string answer = TcpCommunication.Request("ping", "127.0.0.1", port, Encoding.UTF8);
      // Join makes sure the server thread has set received before it is checked.
      server.Join();
      listener.Stop();
      Assert.Equal("ping", received);
      Assert.Equal(new string('r', 79) + "\u00e9pong\0", answer);
    }

    [Fact]
    public void VectorAlgebra() {
      // The vector from (1,1) to (4,5) is (3,4), with length 5. Against (-4,3), the dot product is
      // 3·-4 + 4·3 = 0 and the cross product is 3·3 − 4·(-4) = 25.
      Vector2D a = new Vector2D(new System.Drawing.Point(1, 1), new System.Drawing.Point(4, 5));
      Assert.Equal(5.0, a.getLength());
      Vector2D b = new Vector2D(-4, 3);
      Assert.Equal(0.0, Algebra.getDotProduct(a, b));
      Assert.Equal(25.0, Algebra.getCrossProduct(a, b));
      // GetAngle is signed: a to b gives -π/2, b to a gives +π/2, and opposite vectors give π.
      // Each result is compared to 9 decimal places.
      Assert.Equal(-Math.PI / 2, Algebra.GetAngle(a, b), 9);
      Assert.Equal(Math.PI / 2, Algebra.GetAngle(b, a), 9);
      Assert.Equal(Math.PI, Algebra.GetAngle(new Vector2D(1, 0), new Vector2D(-1, 0)), 9);
    }

    [Fact]
    public void SortedIntListKeepsUniqueSortedValues() {
      SortedIntList list = new SortedIntList(4);
      // The values are inserted out of order; ToArray then shows them ascending.
      foreach (int value in new[] { 5, -2, 9, 0 }) list.Add(value);
      // A duplicate throws ArgumentException instead of being added.
      Assert.Throws<ArgumentException>(() => list.Add(9));
      Assert.True(list.Contains(-2));
      Assert.False(list.Contains(1));
      Assert.Equal(new[] { -2, 0, 5, 9 }, list.ToArray());
      list.Clear();
      Assert.Equal(0, list.Count);
    }
  }
}
