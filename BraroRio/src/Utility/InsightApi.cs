/*
 * Wraps an HTTP JSON API in static methods that share one bearer token. Login posts credentials
 * and stores the returned JWT in _accessToken, with its exp claim in _expirationTimestamp.
 * RefreshToken replaces both. Every other request except DownloadTachoFile sends that token as a
 * Bearer header, so Login must succeed first. Most calls build the URL with UrlCombine, add an
 * organisation id in an x-ui-oid header, and pass results back through ref parameters. Most report
 * failure by returning an ErrorResponse or a message string instead of throwing. Token and
 * CardCreation are the JSON shapes read back by JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using BrateVan.WebServicesBase;
using BraroRio.Entities;

namespace BraroRio.Utility
{
    public class InsightApi
    {
        /// <summary>
        /// Raw JWT from the last successful Login or RefreshToken. It is empty until then, and
        /// Logout leaves it unchanged.
        /// </summary>
        private static string _accessToken = string.Empty;
        /// <summary>
        /// Expiry of _accessToken in Unix seconds, read from its exp claim. It is 0 before Login,
        /// which makes IsSessionExpired return true.
        /// </summary>
        private static long _expirationTimestamp = 0;

        /// <summary>
        /// Private constructor: the class is used only through its static members.
        /// </summary>
        private InsightApi()
        {
        }

        /// <summary>
        /// Parses _accessToken into its claims. ReadJwtToken throws on an empty or malformed token,
        /// and that exception reaches the caller.
        /// </summary>
        private static JwtSecurityToken DecodeJWT()
        {
            var handler = new JwtSecurityTokenHandler();
            var payload = handler.ReadJwtToken(_accessToken);

            return payload;
        }

        /// <summary>
        /// Reads the exp claim as seconds since the Unix epoch. The claim value is turned to text
        /// and parsed as a long, and a token without exp throws KeyNotFoundException from the
        /// payload dictionary.
        /// </summary>
        private static long GetExpirationTimeStamp()
        {
            var payload = DecodeJWT();

            var serializer = new JavaScriptSerializer();
            var time = serializer.Deserialize<long>(payload.Payload["exp"].ToString());

            return time;
        }

        /// <summary>
        /// True once the stored expiry is within offset seconds of now. With exp 1000, now 950 and
        /// offset 60, 1000 - 950 - 60 = -10 &lt;= 0, so the session counts as expired.
        /// </summary>
        public static bool IsSessionExpired(int offset = 0)
        {
            // Seconds since the Unix epoch as a double, compared directly with the exp value.
            var span = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));

            return _expirationTimestamp - span.TotalSeconds - offset <= 0;
        }

        public static string UrlCombine(string url1, string url2)
        {
            if (url1.Length == 0)
            {
                return url2;
            }

            if (url2.Length == 0)
            {
                return url1;
            }

            url1 = url1.TrimEnd('/', '\\');
            url2 = url2.TrimStart('/', '\\');

            return string.Format("{0}/{1}", url1, url2);
        }

        /// <summary>
        /// Returns an empty string on success and the exception message on any failure. On success
        /// both static token fields are replaced.
        /// </summary>
        public static string Login(string email, string password)
        {
            Token response;
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/authentication/token?jwt");
            // Credentials go out as a JSON object with username and password keys, escaped by the
            // serializer.
            var parameters = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "username", email }, { "password", password } });

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            // The length counts UTF-8 bytes, so the writer below must use UTF8Encoding(false): a
            // byte order mark would add three bytes beyond the declared length.
            request.ContentLength = Encoding.UTF8.GetByteCount(parameters);

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();
                    response = new JavaScriptSerializer().Deserialize<Token>(reply);

                    // The token is stored before its expiry is read, because
                    // GetExpirationTimeStamp decodes _accessToken. If that read throws, the new
                    // token is kept with the old expiry.
                    _accessToken = response.jwt;
                    _expirationTimestamp = GetExpirationTimeStamp();
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Swaps the current token for a new one, using the current token as the credential.
        /// Returns null on success. Any failure, HTTP or not, becomes an ErrorResponse whose
        /// StatusCode is the exception's HResult rather than an HTTP status.
        /// </summary>
        public static ErrorResponse RefreshToken()
        {
            Token response;
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/authentication/token/refresh");

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "GET";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);

            try
            {
                BrateVan.WebServicesBase.Log.writeInfo("RefreshToken: requesting new access token");

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                {
                    var reply = reader.ReadToEnd();
                    response = new JavaScriptSerializer().Deserialize<Token>(reply);

                    _accessToken = response.jwt;
                    _expirationTimestamp = GetExpirationTimeStamp();
                }

                BrateVan.WebServicesBase.Log.writeInfo("RefreshToken: new access token received");

                return null;
            }
            catch (Exception ex)
            {
                return new ErrorResponse() { StatusCode = ex.HResult, Message = ex.Message }; ;
            }
        }            

        /// <summary>
        /// Asks the server to end the session and discards the reply; the stored token and expiry
        /// are not cleared. Returns an empty string or the exception message.
        /// </summary>
        public static string Logout()
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/authentication/logout");

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "GET";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);

            try
            {
                // Disposing the response releases its connection even though the body is ignored.
                using (var response = request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        var reply = reader.ReadToEnd();
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Collects the numeric oid of each role in the token's rol claim, in claim order, skipping
        /// roles whose Oid isn't an integer. Nothing is caught here, so a missing token or rol
        /// claim throws to the caller.
        /// </summary>
        public static List<int> GetOidListFromJWT()
        {
            var listOids = new List<int>();
            int oid;
            var payload = DecodeJWT();

            var serializer = new JavaScriptSerializer();
            // The rol claim is turned back into JSON text and deserialized into JwtRol objects.
            var jroles = serializer.Deserialize<List<JwtRol>>(payload.Payload["rol"].ToString());

            foreach (var rol in jroles)
            {
                if (int.TryParse(rol.Oid, out oid))
                {
                    listOids.Add(oid);
                }
            }

            return listOids;
        }

        /// <summary>
        /// Fetches organisations into lstResponse and returns null, or returns an ErrorResponse and
        /// leaves lstResponse as passed in. Token decoding sits inside the try, so a missing or
        /// malformed token also comes back as an ErrorResponse.
        /// </summary>
        public static ErrorResponse GetOrganisationList(ref List<Organisation> lstResponse)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/organisation/organisations");
            ErrorResponse response;
            string strValue = string.Empty;

            try
            {
                var payload = DecodeJWT();

                var serializer = new JavaScriptSerializer();
                var jroles = serializer.Deserialize<List<JwtRol>>(payload.Payload["rol"].ToString());

                var request = (HttpWebRequest)WebRequest.Create(postTo);
                request.Method = "GET";
                request.ContentType = "application/json";
                request.PreAuthenticate = true;
                request.Headers.Add("Authorization", "Bearer " + _accessToken);
                // Only the first role's Oid scopes the request; with no roles the header is left
                // out.
                if (jroles.Count > 0) request.Headers.Add("x-ui-oid", jroles[0].Oid);

                using (var response2 = request.GetResponse())
                {
                    using (var reader = new StreamReader(response2.GetResponseStream(), Encoding.UTF8))
                    {
                        var reply = reader.ReadToEnd();

                        lstResponse = serializer.Deserialize<List<Organisation>>(reply);
                    }
                }
                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                // StatusCode is the HTTP status when the server answered (for example 404). When
                // there is no response, such as a refused connection, it is the HResult. Every
                // method below that catches WebException uses the same mapping.
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                // Any other failure, such as unparseable JSON in the reply, reports the
                // exception's HResult.
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lists cards for organisation iOid; an iOid of 0 or less sends no x-ui-oid header. The
        /// request is built before the try, so an invalid base URL throws from WebRequest.Create
        /// instead of returning an ErrorResponse. The same applies to the methods below that follow
        /// this layout.
        /// </summary>
        public static ErrorResponse GetCardList(int iOid, ref List<CardCreation> lstResponse)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/driveridapi/driver-ids/tacho/cards");
            ErrorResponse response;
            string strValue = string.Empty;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "GET";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            if (iOid > 0) request.Headers.Add("x-ui-oid", iOid.ToString());

            try
            {
                using (var response2 = request.GetResponse())
                {
                    using (var reader = new StreamReader(response2.GetResponseStream(), Encoding.UTF8))
                    {
                        var reply = reader.ReadToEnd();
                        var serializer = new JavaScriptSerializer();

                        lstResponse = serializer.Deserialize<List<CardCreation>>(reply);
                    }
                }
                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Registers a card and returns the server's session data through registrationData; a null
        /// return means success.
        /// </summary>
        public static ErrorResponse RegisterCard(string cardId, string atr, string clientId, int iOrgId, ref CardSession registrationData)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/driveridapi/driver-ids/tacho/register");
            // Values are placed into the JSON text verbatim, so a quote or backslash in them would
            // break the body.
            var parameters = "{" + string.Format(@"""tacho_card_id"":""{0}"",""atr"":""{1}"",""client_id"":""{2}""", cardId, atr, clientId) + "}";

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            // Character count equals byte count only because the body is written with
            // Encoding.ASCII, one byte per character (non-ASCII characters become '?').
            request.ContentLength = parameters.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();
                    var serializer = new JavaScriptSerializer();
                    
                    registrationData = serializer.Deserialize<CardSession>(reply);
                }

                return null;
            }
            catch (WebException ex)
            {
                var response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                var response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Creates a card for iOrgId and returns the created record in creationData.
        /// organisation_id goes out as a JSON string, while CardCreation reads it back as an int.
        /// </summary>
        public static ErrorResponse CreateCard(string strCardId, int iOrgId, ref CardCreation creationData)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, @"/driveridapi/driver-ids/tacho/cards");
            ErrorResponse response;

            var parameters = "{" + string.Format(@"""id"":""{0}"",""organisation_id"":""{1}""", strCardId, iOrgId) + "}";

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            request.ContentLength = parameters.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();

                    var serializer = new JavaScriptSerializer();
                    creationData = serializer.Deserialize<CardCreation>(reply);
                }

                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Deletes a card by id, inserted into the URL path without escaping. The reply body is
        /// read and discarded, so the method returns only null on success or an ErrorResponse.
        /// </summary>
        public static ErrorResponse DeleteCard(string strCardId, int iOrgId)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/driveridapi/driver-ids/tacho/cards/{0}", strCardId));
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "DELETE";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            try
            {
                using (var response2 = request.GetResponse())
                {
                    using (var reader = new StreamReader(response2.GetResponseStream(), Encoding.UTF8))
                    {
                        var reply = reader.ReadToEnd();
                    }
                }
                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Reads queued messages for listenerId. The reply is a MessageResponse wrapper whose
        /// response list is handed back in lstResponse.
        /// </summary>
        public static ErrorResponse GetMessage(int listenerId, int iOrgId, ref List<UserMessage> lstResponse)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/device/devices/outbound/listen/{0}", listenerId));
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "GET";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            try
            {
                using (var response2 = request.GetResponse())
                {
                    using (var reader = new StreamReader(response2.GetResponseStream(), Encoding.UTF8))
                    {
                        var reply = reader.ReadToEnd();
                        var serializer = new JavaScriptSerializer();
                        var jmsgResponse = serializer.Deserialize<MessageResponse>(reply);
                        lstResponse = jmsgResponse.response;
                    }
                }
                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Sends to the device named by msg.device_id.
        /// </summary>
        public static ErrorResponse SendMessage(int iOrgId, UserMessage msg)
        {
            return SendMessage(iOrgId, msg.device_id, msg);
        }

        /// <summary>
        /// Posts msg.ns and msg.payload, as ns and msg_payload, to device id and ignores the reply.
        /// Values go into the JSON unescaped, and ContentLength relies on the ASCII writer as in
        /// RegisterCard.
        /// </summary>
        public static ErrorResponse SendMessage(int iOrgId, string id, UserMessage msg)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/device/devices/{0}/outbound/send", id));
            var parameters = "{" + string.Format(@"""ns"":""{0}"",""msg_payload"":""{1}""", msg.ns, msg.payload) + "}";
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            request.ContentLength = parameters.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();
                }

                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Posts ns, uid and payload for device id to its listener path. The body is built and
        /// sized as in SendMessage, and the reply is discarded.
        /// </summary>
        public static ErrorResponse Listener(int iOrgId, int id, UserMessage msg)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/devices/{0}/outbound/listener", id));
            var parameters = "{" + string.Format(@"""ns"":""{0}"",""uid"":""{1}"",""payload"":""{2}""", msg.ns, msg.uid, msg.payload) + "}";
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            request.ContentLength = parameters.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();
                }

                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Same request as Listener, aimed at the forward path of device id.
        /// </summary>
        public static ErrorResponse Forward(int iOrgId, int id, UserMessage msg)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/devices/{0}/outbound/forward", id));
            var parameters = "{" + string.Format(@"""ns"":""{0}"",""uid"":""{1}"",""payload"":""{2}""", msg.ns, msg.uid, msg.payload) + "}";
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            request.ContentLength = parameters.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(parameters);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    var reply = reader.ReadToEnd();
                }

                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// msg.payload is sent as the whole request body, so it must already be JSON. The response
        /// body is written to fileName, which File.Create overwrites if it exists.
        /// </summary>
        public static ErrorResponse DownloadFile(int iOrgId, int id, UserMessage msg, string fileName)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/devices/{0}/tacho/download", id));
            ErrorResponse response;

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            request.ContentLength = msg.payload.Length;

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII))
                {
                    writer.Write(msg.payload);
                }

                using (var reader = new StreamReader(request.GetResponse().GetResponseStream() ?? Stream.Null))
                {
                    // The file is created only after the response arrives, so an HTTP error leaves
                    // no file, but a failure during the copy leaves a partial one.
                    using (var file = File.Create(fileName))
                    {
                        reader.BaseStream.CopyTo(file); // the file as it came, byte for byte
                    }
                }

                return null;
            }
            catch (WebException ex)
            {
                response = new ErrorResponse();
                response.Message = ex.Message;
                response.StatusCode = ((HttpWebResponse)ex.Response) != null ? (int)((HttpWebResponse)ex.Response).StatusCode : ex.HResult;
                return response;
            }
            catch (Exception ex)
            {
                response = new ErrorResponse();
                response.StatusCode = ex.HResult;
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Downloads straight to strLocalPath with WebClient. No Authorization or x-ui-oid header
        /// is sent, and the path segments are inserted as given. Nothing is caught, so any failure
        /// throws to the caller, and an existing file at strLocalPath is overwritten.
        /// </summary>
        public static void DownloadTachoFile(string strBucket, string strVehicleId, int iOrgId, string strFileName, string strLocalPath)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/driver-ids/tacho/file/{0}/{1}/{2}/{3}", strBucket, strVehicleId, iOrgId, strFileName));

            Uri u = new Uri(postTo);
            using (var webClient = new WebClient())
            {
                webClient.DownloadFile(u, strLocalPath);
            }
        }

        /// <summary>
        /// Sends parameters to the download endpoint and returns the open response, which the
        /// caller must read and dispose. Nothing is caught, so a non-success HTTP status throws
        /// WebException here.
        /// </summary>
        public static HttpWebResponse Download(int iOrgId, int id, string parameters)
        {
            var postTo = UrlCombine(WS.URL_INSIGHT, string.Format(@"/devices/{0}/tacho/download", id));

            var request = (HttpWebRequest)WebRequest.Create(postTo);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
            request.Headers.Add("x-ui-oid", iOrgId.ToString());

            byte[] data = Encoding.ASCII.GetBytes(parameters);

            request.ContentLength = data.Length;

            // The body is written in full (matching ContentLength) and the stream closed before
            // GetResponse is called.
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            var response = (HttpWebResponse)request.GetResponse();

            return response;
        }
    }

    /// <summary>
    /// Shape of the authentication reply: JavaScriptSerializer fills jwt from the key of the same
    /// name.
    /// </summary>
    public class Token
    {
        public string jwt { get; set; }
    }

    /// <summary>
    /// Card record read back from the card endpoints. Property names match the JSON keys, and the
    /// timestamps stay as the server's strings.
    /// </summary>
    public class CardCreation
    {
        public string id { get; set; }
        public int organisation_id { get; set; }
        public string expires_at { get; set; }
        public string updated_at { get; set; }
        public string created_at { get; set; }
    }
}
