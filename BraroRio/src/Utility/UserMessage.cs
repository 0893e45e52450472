/*
 * Five-string record for one user message; its payload stays an unparsed string.
 */
namespace BraroRio.Utility
{
    public class UserMessage
    {
        public string ns { get; set; }
        public string listener_id { get; set; }
        public string uid { get; set; }
        public string device_id { get; set; }
        public string payload { get; set; }
    }
}
