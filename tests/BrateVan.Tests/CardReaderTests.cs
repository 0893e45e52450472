/*
 * Tests the card reader client against fixed expectations and a local TestHttpServer. It covers
 * default user settings, whether App.xaml's StartupUri names a compiled page, and the JSON Insight
 * flow of login, card registration, listening, sending and tacho download. It also covers the SOAP
 * session and message proxies, and the tacho file download and id parsing. Each HTTP test gives
 * the server a handler that records every request and answers with canned bodies, points the
 * client at the server's Url, then asserts both the returned values and the recorded requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Xml.Linq;
using BraroRio;
using BraroRio.lanlavia.Message;
using BraroRio.lanlavia.Session;
using BraroRio.Utility;
using Xunit;

namespace BrateVan.Tests
{
  public class CardReaderTests
  {
    [Fact]
    public void UserSettingsHaveDefaults() {
      // The expected debug file path is built from the settings' own DebugFolderPath plus today's
      // local date in yyyy-MM-dd form, so the test fixes only the shape of the file name.
      UserSettings settings = WS.LoadUserSettings();
      Assert.Equal(AuthenticationProvider.SWIFT, settings.SessionProvider);
      Assert.Equal("username", settings.UserName);
      Assert.Equal(TimeSpan.FromMinutes(5), settings.TimeOut);
      Assert.Equal(10, settings.CheckingInterval);
      Assert.Equal(2, settings.TachoHours);
      Assert.Equal(0, settings.TachoMinutes);
      Assert.Equal("1", settings.TachoDayRange);
      Assert.Equal(-1, settings.DefaultOrganisation);
      Assert.Equal(Path.Combine(settings.DebugFolderPath, "InfoLog-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), settings.DebugFilePath);
    }

    [Fact]
    public void StartupUriNamesCompiledMainWindow() {
      // Five folders up from the test binaries is where the BraroRio folder is expected, so this
      // depends on the build output keeping that depth.
      string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "BraroRio", "src", "App.xaml");
      // The loop below resolves StartupUri against both the application root and App.xaml's own
      // folder, lower-cases the result and swaps .xaml for .baml; both results must be page keys,
      // e.g. a rooted "/src/MainWindow.xaml" gives "src/mainwindow.baml" from either base, while a
      // relative "MainWindow.xaml" would give two different keys.
      string startupUri = XDocument.Load(app).Root.Attribute("StartupUri").Value;
      List<string> pages = new List<string>();
      // The WPF build stores compiled pages in the "<assembly>.g.resources" stream, keyed by their
      // lower-case relative path with a .baml extension; only the keys are collected.
      using (ResourceReader resources = new ResourceReader(typeof(WS).Assembly.GetManifestResourceStream("BraroRio.g.resources")))
        foreach (DictionaryEntry resource in resources)
          pages.Add((string)resource.Key);
      // WPF resolves it from the application root, or from App.xaml's folder
      foreach (string baseUri in new[] { "http://application/", "http://application/src/App.xaml" })
        Assert.Contains(Path.ChangeExtension(new Uri(new Uri(baseUri), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant(), ".baml"), pages);
    }

    /// <summary>
    /// URL-safe Base64 as JWT segments use it: padding is dropped and '+' and '/' become '-' and
    /// '_'; e.g. "{}" encodes to "e30=" and comes out as "e30".
    /// </summary>
    static string Base64Url(string json) {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    [Fact]
    public void InsightApiLogsInRegistersAndRelaysMessages() {
      // Expiry one hour after now in Unix seconds, so the token is still valid when
      // IsSessionExpired checks it.
      long expires = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 3600;
      // An unsigned token (alg none, empty third segment) whose payload carries the expiry and one
      // role with Oid "7", which GetOidListFromJWT is expected to turn into the list {7}.
      string token = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url("{\"exp\":" + expires + ",\"rol\":[{\"Oid\":\"7\",\"Rol\":\"admin\"}]}") + ".";
      List<string> seen = new List<string>();
      // Raw bytes that are not text, so the download assertions check that the body is kept byte
      // for byte.
      byte[] tacho = { 0xFF, 0x00, 0x80, 0x41 };
      // Every request is recorded as "METHOD path x-ui-oid body"; a missing header leaves an empty
      // gap, which is why the login line asserted at the end has two spaces.
      using (TestHttpServer server = new TestHttpServer((context, body) => {
        string path = context.Request.Url.PathAndQuery;
        seen.Add(context.Request.HttpMethod + " " + path + " " + context.Request.Headers["x-ui-oid"] + " " + body);
        // The token endpoint is the only route answered without authorization; every later route
        // answers 401 unless the client sends the token it got here as a Bearer token.
        if (path == "/authentication/token?jwt") return "{\"jwt\":\"" + token + "\"}";
        if (context.Request.Headers["Authorization"] != "Bearer " + token) { context.Response.StatusCode = 401; return ""; }
        if (path == "/driveridapi/driver-ids/tacho/register") return "{\"id\":42,\"tacho_card_id\":\"CARD1\"}";
        if (path == "/device/devices/outbound/listen/42") return "{\"response\":[{\"ns\":\"tm8.tacho.apdu\",\"uid\":\"u1\",\"listener_id\":\"42\",\"payload\":\"00A4\"}]}";
        if (path == "/device/devices/dev1/outbound/send") return "{}";
        // The tacho route writes the raw bytes to the response stream itself and returns an empty
        // string for the text part.
        if (path == "/devices/5/tacho/download") { context.Response.OutputStream.Write(tacho, 0, tacho.Length); return ""; }
        // Unknown paths get 404, which the GetMessage call for listener 99 relies on.
        context.Response.StatusCode = 404;
        return "{}";
      })) {
        WS.URL_INSIGHT = server.Url;
        // Login returns an empty string on success; the password holds a non-ASCII letter and a
        // double quote, and the recorded body asserted later shows the quote escaped in the JSON.
        Assert.Equal(string.Empty, InsightApi.Login("driver@example", "s\u00e9\"cret"));
        Assert.False(InsightApi.IsSessionExpired());
        Assert.Equal(new List<int> { 7 }, InsightApi.GetOidListFromJWT());

        CardSession session = new CardSession();
        // RegisterCard returns null on success and fills the ref session from the response, giving
        // id 42 and the card id.
        Assert.Null(InsightApi.RegisterCard("CARD1", "3B9F", "reader 1", 7, ref session));
        Assert.Equal(42, session.id);
        Assert.Equal("CARD1", session.tacho_card_id);

        List<UserMessage> messages = new List<UserMessage>();
        // session.id, 42, becomes the listener id in the listen path, and the response array is
        // parsed into the messages list.
        Assert.Null(InsightApi.GetMessage(session.id, 7, ref messages));
        Assert.Equal("tm8.tacho.apdu", messages.Single().ns);
        // The recorded request asserted at the end shows SendMessage posting to the device's
        // outbound/send path with the payload renamed msg_payload.
        Assert.Null(InsightApi.SendMessage(7, new UserMessage { device_id = "dev1", ns = "tm8.tacho.apdu", payload = "9000" }));

        string tachoFile = Path.Combine(TestSettings.NewFolder(), "card.ddd");
        // The message's payload text becomes the POST body for device 5 with organisation 7 in
        // x-ui-oid, and the response bytes are written to the file.
        Assert.Null(InsightApi.DownloadFile(7, 5, new UserMessage { payload = "{\"file\":\"f1\"}" }, tachoFile));
        Assert.Equal(tacho, File.ReadAllBytes(tachoFile));
        // Download hands back the response for the caller to read and dispose; it must deliver the
        // same bytes as DownloadFile.
        using (var download = InsightApi.Download(7, 5, "{\"file\":\"f1\"}"))
        using (MemoryStream content = new MemoryStream()) {
          download.GetResponseStream().CopyTo(content);
          Assert.Equal(tacho, content.ToArray());
        }

        // Listener 99 hits the 404 route, and the failure comes back as an ErrorResponse carrying
        // the status code rather than as an exception.
        ErrorResponse missing = InsightApi.GetMessage(99, 7, ref messages);
        Assert.Equal(404, missing.StatusCode);
      }
      Assert.Contains("POST /authentication/token?jwt  {\"username\":\"driver@example\",\"password\":\"s\u00e9\\\"cret\"}", seen);
      Assert.Contains("POST /devices/5/tacho/download 7 {\"file\":\"f1\"}", seen);
      Assert.Contains("POST /driveridapi/driver-ids/tacho/register 7 {\"tacho_card_id\":\"CARD1\",\"atr\":\"3B9F\",\"client_id\":\"reader 1\"}", seen);
      Assert.Contains("POST /device/devices/dev1/outbound/send 7 {\"ns\":\"tm8.tacho.apdu\",\"msg_payload\":\"9000\"}", seen);
    }

    /// <summary>
    /// Wraps a body element in a SOAP 1.1 envelope for the canned responses.
    /// </summary>
    static string Soap(string body) {
      return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
    }

    [Fact]
    public void SwiftProxiesCallSoapServices() {
      List<string> requests = new List<string>();
      using (TestHttpServer server = new TestHttpServer((context, body) => {
        requests.Add(context.Request.Headers["SOAPAction"] + " " + body);
        context.Response.ContentType = "text/xml; charset=utf-8";
        // Any body mentioning LoginRequest1 gets the login response; every other request gets an
        // array of two identical message items.
        if (body.Contains("LoginRequest1"))
          return Soap("<LoginResponse1 xmlns=\"urn:Session1\"><session_id>S1</session_id><error_code>0</error_code></LoginResponse1>");
        return Soap("<GetUserListenerMessageArrayResponse1 xmlns=\"urn:Message1\"><error_code>0</error_code><item_array>"
          + "<item><id>5</id><listener_id>reader 1</listener_id><msg>00A4</msg><ns>tm8.tacho.apdu</ns><uid>u1</uid></item>"
          + "<item><id>5</id><listener_id>reader 1</listener_id><msg>00A4</msg><ns>tm8.tacho.apdu</ns><uid>u1</uid></item>"
          + "</item_array></GetUserListenerMessageArrayResponse1>");
      })) {
        using (tm8Session1 session = new tm8Session1()) {
          // The proxy's Url is redirected to the local server before the call.
          session.Url = server.Url + "/session";
          LoginResponse1 login = session.wsLogin1(new LoginRequest1 { username = "driver", password = "secret" });
          Assert.Equal("S1", login.session_id);
          Assert.Equal("0", login.error_code);
        }
        using (tm8Message1 message = new tm8Message1()) {
          message.Url = server.Url + "/message";
          GetUserListenerMessageArrayResponse1 response = message.wsGetUserListenerMessageArray1(new GetUserListenerMessageArrayRequest1 {
            session_id = "S1", listener_type = "tachocard", auto_delete = "1", listener_id_array = new[] { new UserResourceItem { id = "reader 1" } } });
          Assert.Equal(2, response.item_array.Length);
          // The server sent two equal items; UserMessageComparer treats them as one, and Single
          // throws if Distinct leaves more than one.
          UserMessageItem only = response.item_array.Distinct(new UserMessageComparer()).Single();
          Assert.Equal("tm8.tacho.apdu", only.ns);
        }
      }
      // requests[0] is the login, sent first, whose SOAPAction names the session operation;
      // requests[1] is the message call carrying the listener id.
      Assert.Contains("urn:Session1#wsLogin1", requests[0]);
      Assert.Contains("<username>driver</username>", requests[0]);
      Assert.Contains("<id>reader 1</id>", requests[1]);
    }

    [Fact]
    public void TachoDownloadFetchesAndParsesFiles() {
      // The server returns "ESM-DATA" only when the POST body is exactly the expected form field
      // and an empty body otherwise, so a changed request shows up as a failed comparison.
      using (TestHttpServer server = new TestHttpServer((context, body) => body == "file=4235240_20140804182612" ? "ESM-DATA" : "")) {
        WS.URL_TACHO = server.Url + "/tacho";
        string message = null;
        byte[] content = TachoDownload.Download2("file=4235240_20140804182612", ref message);
        Assert.Equal("ESM-DATA", Encoding.ASCII.GetString(content));
        string folder = TestSettings.NewFolder();
        // SaveStringAsFile writes the bytes under the given name with ".esm" appended, as the next
        // assertion reads back.
        Assert.True(TachoDownload.SaveStringAsFile(folder, "4235240_20140804182612", content));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "4235240_20140804182612.esm")));
      }
      string id = null, imei = null;
      // From this fragment GetId is expected to yield the whole value as id and its part before
      // the underscore, "4235240", as imei; text without the separator makes it return false.
      Assert.True(TachoDownload.GetId("\"driver_uploaded_4235240_20140804182612\":\"4235240_20140804182612\"]", ref id, ref imei));
      Assert.Equal("4235240_20140804182612", id);
      Assert.Equal("4235240", imei);
      Assert.False(TachoDownload.GetId("no separator", ref id, ref imei));
    }
  }
}
