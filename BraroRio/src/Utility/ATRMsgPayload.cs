/*
 * Plain data holder pairing an ATR string with a guid and a card id; the three-argument
 * constructor only assigns them.
 */
namespace BraroRio.Utility
{
    public class ATRMsgPayload
    {
        public ATRMsgPayload()
        {
        }

        public ATRMsgPayload(string guid, string atr, string cardId)
        {
            this.guid = guid;
            this.atr = atr;
            this.card_id = cardId;
        }

        public string guid { get; set; }

        public string atr { get; set; }

        public string card_id { get; set; }
    }
}
