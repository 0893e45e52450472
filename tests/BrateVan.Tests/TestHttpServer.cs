/*
 * Serves HTTP on a free loopback port for tests that need a remote endpoint. The constructor picks
 * the port, starts the listener and starts a background thread that handles one request at a time.
 * For each request the thread reads the body as UTF-8, passes the context and body to the handler,
 * and writes the handler's string back. Dispose closes the listener, which makes the waiting
 * GetContext throw and ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BrateVan.Tests
{
  /// <summary>
  /// HTTP server on 127.0.0.1 for the tests: answers each request with what the handler gives (body of the request in, reply out)
  /// </summary>
  sealed class TestHttpServer : IDisposable
  {
    readonly HttpListener listener = new HttpListener();
    readonly Thread thread;
    public readonly string Url;

    public TestHttpServer(Func<HttpListenerContext, string, string> handler) {
      // Binding to port 0 lets the OS choose a free port. The probe is stopped so the HttpListener
      // can take that port.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Url = "http://127.0.0.1:" + port;
      listener.Prefixes.Add(Url + "/");
      listener.Start();
      thread = new Thread(() => {
        while (listener.IsListening) {
          HttpListenerContext context;
          try { context = listener.GetContext(); } catch (Exception) { return; }
          string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
          // A null from the handler is sent as an empty body.
          byte[] reply = Encoding.UTF8.GetBytes(handler(context, body) ?? "");
          context.Response.OutputStream.Write(reply, 0, reply.Length);
          context.Response.Close();
        }
      });
      thread.IsBackground = true;
      thread.Start();
    }

    public void Dispose() {
      listener.Close();
    }
  }
}
