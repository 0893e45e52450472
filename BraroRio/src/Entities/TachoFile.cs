/*
 * Holds a file name paired with an IMEI, both set together by the constructor.
 */
namespace BraroRio.Entities
{
   public class TachoFile
    {
        public string FileName;
        public string IMEI;

        public TachoFile(string filename, string imei)
        {
            FileName = filename;
            IMEI = imei;
        }
    }
}
