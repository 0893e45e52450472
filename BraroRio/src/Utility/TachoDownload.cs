/*
 * Posts form-encoded parameters to WS.URL_TACHO and either returns the raw response (Download) or
 * buffers the whole body into bytes (Download2), which SaveStringAsFile can write to disk with an
 * .esm extension. GetId separately parses one text line into an id and its prefix. All members are
 * static, the private constructor prevents instances, and no state is kept between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace BraroRio.Utility
{
    public class TachoDownload
    {
        private TachoDownload()
        {
        }

        /// <summary>
        /// The caller owns and must dispose the returned response; error statuses come out as a
        /// WebException from GetResponse, not as a return value.
        /// </summary>
        public static HttpWebResponse Download(string parameters)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WS.URL_TACHO);

            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.Method = "POST";

            // turn our request string into a byte stream
            byte[] postBytes = Encoding.ASCII.GetBytes(parameters);
            // this is important - make sure you specify type this way
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be set before GetRequestStream; ASCII encoding turns non-ASCII
            // characters into '?', so parameters should arrive already URL-encoded.
            request.ContentLength = postBytes.Length;
            Stream requestStream = request.GetRequestStream();

            // now send it
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Same POST as Download, but the body is read fully into memory; it is returned only for
        /// 200 OK, otherwise msg is set and null is returned.
        /// </summary>
        static public byte[] Download2(string parameters, ref string msg)
        {
            byte[] result;
            byte[] buffer = new byte[4096];

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WS.URL_TACHO);

            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.Method = "POST";

            // turn our request string into a byte stream
            byte[] postBytes = Encoding.ASCII.GetBytes(parameters);
            // this is important - make sure you specify type this way
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = postBytes.Length;
            Stream requestStream = request.GetRequestStream();

            // now send it
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            try
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (var output = new MemoryStream())
                    {
                        int count = 0;
                        do
                        {
                            // Read returns 0 only at end of stream, which ends the loop after a
                            // harmless zero-length write.
                            count = responseStream.Read(buffer, 0, buffer.Length);
                            output.Write(buffer, 0, count);
                        }
                        while (count != 0);
                        result = output.ToArray();
                    }
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return result;
                }
                else
                {
                    msg = string.Format("Response status code: {0}.", response.StatusCode);
                    return null;
                }

            }
            finally
            {
                // Runs on every exit, including the non-OK return and failures while reading.
                if (response != null) ((IDisposable)response).Dispose();
            }
        }

        /// <summary>
        /// Writes to path/filename.esm, overwriting any existing file; any exception, including one
        /// from null content, yields false rather than propagating.
        /// </summary>
        public static bool SaveStringAsFile(string path, string filename, byte[] content)
        {
            try
            {
                using (FileStream fs = File.Create(Path.Combine(path, filename + ".esm"), (content.Length + 2048), FileOptions.None))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                        writer.Write(content);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the text after the single ':' in line, strips quotes, '}' and ']' (but not '['),
        /// and returns it in id, with the part before the first '_' in emei. For example,
        /// "k":"123_456"} gives id 123_456 and emei 123. A line with no ':' or more than one
        /// returns false and leaves both refs unchanged.
        /// </summary>
        public static bool GetId(string line, ref string id, ref string emei)
        {
            //"driver_uploaded_4235240_20140804182612":[
            //"4235240_20140804182612","852891_20140805182612"
            string temp = line;
            string[] sA;

            sA = temp.Split(':');
            if (sA.Length == 2)
            {
                id = sA[1].Replace("\"", "");
                id = id.Replace("}", "");
                id = id.Replace("]", "");

                sA = id.Split('_');
                emei = sA[0];

            }
            else
            {
                return false;
            }
            return true;
        }


    }
}
