/*
 * Carries message text and a numeric originator id; the default constructor leaves msg null and
 * originator_id zero.
 */
namespace BraroRio.Utility
{
    public class UserMessagePayload
    {
        public UserMessagePayload()
        {
        }

        public UserMessagePayload(string msg, int originator_id)
        {
            this.msg = msg;
            this.originator_id = originator_id;
        }

        public string msg { get; set; }

        public int originator_id { get; set; }
    }
}
