/*
 * Plain data holder pairing an APDU string with a guid and a card id; the setters and both
 * constructors apply no checks.
 */
namespace BraroRio.Utility
{
    public class APDUMsgPayload
    {
        public APDUMsgPayload()
        {
        }

        public APDUMsgPayload(string guid, string apdu, string cardId)
        {
            this.guid = guid;
            this.apdu = apdu;
            this.card_id = cardId;
        }

        public string guid { get; set; }

        public string apdu { get; set; }

        public string card_id { get; set; }
    }
}
