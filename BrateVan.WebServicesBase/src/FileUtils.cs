/*
 * Stores incoming files in an archive folder under names built from a client ID, a millisecond
 * timestamp and the escaped original name. DownloadFile fetches a URL and streams the body to
 * disk. For HTTP it first requires status 200 and a MIME type listed in validContentTypes, which
 * also supplies the extension. SaveFile writes a byte array instead. Both return the full path
 * they wrote.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using System.Globalization;

namespace BrateVan.WebServicesBase
{
    public class FileUtils
    {
        /// <summary>
        /// validContentTypes maps a MIME type (key) to the extension to use (value), for example
        /// "application/pdf" to ".pdf". The file gets the URL path's base name plus that extension.
        /// </summary>
        public static string DownloadFile(
            string clientId, 
            string urlAddress, 
            string archiveFolder, 
            NameValueCollection validContentTypes
            )
        {
            WebRequest request = WebRequest.Create(urlAddress);
            using ( WebResponse response = request.GetResponse() )
            {

                HttpWebResponse httpWebResponse = response as HttpWebResponse;
                string extension = string.Empty;
                if ( httpWebResponse != null )
                {
                    if ( httpWebResponse.StatusCode != HttpStatusCode.OK )
                    {
                        throw new Exception(
                            string.Format("Sorry, only 200 HTTP status code is accepted. ({0}: {1})", 
                            httpWebResponse.StatusCode, httpWebResponse.StatusDescription ));
                    }

                    foreach ( string mime in validContentTypes.Keys )
                    {
                        // Parameters after ';' are cut off, so "text/plain; charset=utf-8" matches
                        // a "text/plain" key. The first matching key wins.
                        if ( response.ContentType.Split(';')[0].Trim().Equals(mime, StringComparison.InvariantCultureIgnoreCase ))
                        {
                            extension = validContentTypes[mime];
                            break;
                        }
                    }
                    // An empty extension means no key matched or the matching key mapped to an
                    // empty value, and both cases are rejected.
                    if ( string.IsNullOrEmpty(extension) )
                    {
                        throw new Exception(string.Format("Sorry, your MIME type is incorrect ({0})", response.ContentType));
                    }

                }
                else
                {
                    // Non-HTTP responses skip the status and MIME checks and take the extension
                    // straight from the URI path.
                    extension = Path.GetExtension( response.ResponseUri.AbsolutePath );
                }

                // ResponseUri is the address that actually answered, so after a redirect the base
                // name comes from the final address.
                string originalFileName = Path.GetFileNameWithoutExtension(response.ResponseUri.AbsolutePath) + extension;
                string fileName = GenerateFileName( clientId, archiveFolder, originalFileName );

                using ( FileStream fileStream = new FileStream( fileName, FileMode.Create ) )
                {
                    ReadWriteStream( response.GetResponseStream(), fileStream );
                }

                return fileName;
            }
        }

        public static string SaveFile(
            string clientId, 
            string fileName, 
            byte[] data, 
            string archiveFolder
            )
        {
            string newFileName = GenerateFileName( clientId, archiveFolder, fileName );

            File.WriteAllBytes(newFileName, data);

            return newFileName;
        }

        /// <summary>
        /// Path.GetFileName keeps only the last segment before escaping. Client "c1" and name
        /// "dir/a b.pdf" give c1_yyyy.MM.dd.HHmmss.fff_a%20b.pdf inside archiveDirectory, with the
        /// pattern filled from the local clock.
        /// </summary>
        private static string GenerateFileName( string clientId, string archiveDirectory, string newName )
        {
            string fileName = string.Format( "{0}_{1}_{2}", clientId, DateTime.Now.ToString( @"yyyy.MM.dd.HHmmss.fff", CultureInfo.InvariantCulture ), Uri.EscapeDataString( Path.GetFileName(newName)));
            return Path.Combine(archiveDirectory, fileName );
        }

        /// <summary>
        /// Copies in 256-byte chunks until Read returns 0, then closes both streams, so neither can
        /// be used by the caller afterwards.
        /// </summary>
        private static void ReadWriteStream( Stream readStream, Stream writeStream )
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read( buffer, 0, Length );

            // write the required bytes
            while ( bytesRead > 0 )
            {
                writeStream.Write( buffer, 0, bytesRead );
                bytesRead = readStream.Read( buffer, 0, Length );
            }
            readStream.Close();
            writeStream.Close();
        }

    }
}
