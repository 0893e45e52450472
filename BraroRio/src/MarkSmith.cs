/*
 * Forwards APDUs to a PC/SC reader through SCardmgr.SCardTx. It bridges the case where the
 * protocol recorded in DtcoProtocol differs from the reader's ActiveProtocol. DtcoProtocol,
 * T0T1Buffer and T0T1Len live on the SCardmgr and persist between calls, so detection and
 * buffering in one call shape what a later call sends. The three Get methods each run a select and
 * then a read, and stop at the first response that does not start with 0x90 0x00.
 */
using BrateVan.WebServicesBase;
using System;
using System.Linq;
using Trakm8Utility.PCSC;
namespace BraroRio
{
    public class MarkSmith
    {
        #region Protocol
        /// <summary>
        /// These PC/SC flag values are compared with both DtcoProtocol and ActiveProtocol.
        /// </summary>
        public static int SCARD_PROTOCOL_T0 = 0x00000001; /* T=0 is the active protocol.*/
        public static int SCARD_PROTOCOL_T1 = 0x00000002; /* T=1 is the active protocol.*/
        #endregion

        /// <summary>
        /// Returns 0 once a card answer or an emulated answer is in Answer. Returns -1 when the
        /// protocol pair matches no branch. The emulating branch writes into the caller's Answer
        /// array, so that array needs at least two elements.
        /// </summary>
        public static int TCardReader_Read(SCardmgr tmpReader, Byte[] ADPU, int AdpuLength, ref Byte[] Answer, ref int AnswerLength)
        {    
            //Some commande no protocol difference  => no read difference
            if(ADPU[1]!=0x88 && ADPU[1]!=0xC0 && ADPU[1]!=0xD6 && ADPU[0]!= 0x0C)
            {
                // Reached only when the second byte is not 0x88, 0xC0 or 0xD6 and the first is not
                // 0x0C. For example, 00 B0 goes straight through, but 0C B0 is routed into
                // detection.
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - message without protocol difference", tmpReader.ReaderName));
                Answer = tmpReader.SCardTx(ADPU, Convert.ToUInt32(AdpuLength));                
                AnswerLength = Answer.Length;
                return 0;
            }
            //We know protcol and save. Then we read and finally we update!
            if (ADPU[0] == 0x00 && (ADPU[1] == 0x88))
            {
                // Any length other than 22 or 21 leaves DtcoProtocol as an earlier call set it.
                if (AdpuLength == 22) tmpReader.DtcoProtocol = SCARD_PROTOCOL_T1;
                if (AdpuLength == 21) tmpReader.DtcoProtocol = SCARD_PROTOCOL_T0;
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol detection internal authentication - set DtcoProtocol to {1}", tmpReader.ReaderName, tmpReader.DtcoProtocol == SCARD_PROTOCOL_T0 ? "SCARD_PROTOCOL_T0" : "SCARD_PROTOCOL_T1"));                              
            }
            //Prorocol detection by "READ SECURE MESSAGING"
            if (ADPU[0] == 0x0C && ADPU[1] == 0xB0)
            {                
                // As above: 15 means T1 and 14 means T0, and other lengths change nothing.
                if (AdpuLength == 15) tmpReader.DtcoProtocol = SCARD_PROTOCOL_T1;
                if (AdpuLength == 14) tmpReader.DtcoProtocol = SCARD_PROTOCOL_T0;
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol detection Read secure messaging - set DtcoProtocol to {1}", tmpReader.ReaderName, tmpReader.DtcoProtocol == SCARD_PROTOCOL_T0 ? "SCARD_PROTOCOL_T0" : "SCARD_PROTOCOL_T1"));             
            }
            //Prorocol detection by "UPDATE SECURE MESSAGING"
            if (ADPU[0] == 0x0C && ADPU[1] == 0xD6)
            {               
                // If ADPU[6] is 10, a length of 23 gives T0 and a length of 24 gives T1.
                if ((ADPU[6] + 13) == AdpuLength) tmpReader.DtcoProtocol = SCARD_PROTOCOL_T0; else tmpReader.DtcoProtocol = SCARD_PROTOCOL_T1;
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol detection Update secure messaging - set DtcoProtocol to {1}", tmpReader.ReaderName, tmpReader.DtcoProtocol == SCARD_PROTOCOL_T0 ? "SCARD_PROTOCOL_T0" : "SCARD_PROTOCOL_T1"));                                
            }
            //equal protocol CheckCardRead->OK
            if (tmpReader.ActiveProtocol == tmpReader.DtcoProtocol)
            {
                // When the protocols agree, the APDU is sent unchanged.
                Answer = tmpReader.SCardTx(ADPU, Convert.ToUInt32(AdpuLength));
                AnswerLength = Answer.Length;
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - No protocol differences", tmpReader.ReaderName));                
                return 0;
            }
            //Protocol difference Dtco = T0, CardRead "T1"
            if ((tmpReader.DtcoProtocol == SCARD_PROTOCOL_T0) && (tmpReader.ActiveProtocol == SCARD_PROTOCOL_T1))
            {
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1)", tmpReader.ReaderName));
                //Is the APDU CardTransmit - we copy APDU - return DLL
                if (ADPU[1] == 0xC0)
                {
                    // Sends the APDU stored by an earlier call instead of this one, so a 0xC0
                    // command must follow a buffered command on the same SCardmgr.
                    Answer = tmpReader.SCardTx(tmpReader.T0T1Buffer, Convert.ToUInt32(tmpReader.T0T1Len));                    
                    AnswerLength = Answer.Length;
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1) APDU contains \"C0\" command - read response from card. AnswerLength: {1}", tmpReader.ReaderName, AnswerLength));                    
                    return 0;
                }
               //Is not the APDU CardTransmit - we copy APDU - return DLL
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1) copy APDU to T0T1Buffer", tmpReader.ReaderName));
                // Array.Resize copies into a new array one byte longer, so the caller's ADPU is
                // not lengthened. The extra last byte is filled below.
                tmpReader.T0T1Buffer = ADPU;
                tmpReader.T0T1Len = AdpuLength + 1;

                Byte[] tmpBuffer = tmpReader.T0T1Buffer;
                Array.Resize(ref tmpBuffer, tmpReader.T0T1Len);
                tmpReader.T0T1Buffer = new byte[tmpReader.T0T1Len];
                tmpReader.T0T1Buffer = tmpBuffer;               
                // No card traffic happens here; the caller receives a 0x61 xx status, and the real
                // exchange waits for the 0xC0 call.
                Answer[0] = 0x61;
                AnswerLength = 2;
                if (ADPU[1] == 0x88)
                {
                    // A 21-byte command is stored as 22 bytes ending in 0x80, and the answer
                    // becomes 61 80.
                    tmpReader.T0T1Buffer[AdpuLength] = 0x80;
                    Answer[1] = 0x80;
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1) - set \"Answer\" to 0x6180", tmpReader.ReaderName));                    
                    return 0;
                }
                if (ADPU[1] == 0xB0)
                {                   
                    tmpReader.T0T1Buffer[AdpuLength] = 0x00;
                    // The answer's second byte echoes ADPU[7].
                    Answer[1] = ADPU[7];
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1) - set \"Answer\" to 0x61{1}", tmpReader.ReaderName, ADPU[7].ToString()));                    
                    return 0;
                }
                // If the second byte is none of 0x88, 0xB0 or 0xD6, the buffer and Answer[0] are
                // already changed, yet the method falls through and returns -1.
                if (ADPU[1] == 0xD6)
                {
                    tmpReader.T0T1Buffer[AdpuLength] = 0x00;
                    Answer[1] = 0x0A;
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T0,  Cardreader = T1) - set \"Answer\" to 0x610A",tmpReader.ReaderName));
                    return 0;
                }
            }
            //Protocol difference Dtco = T1, CardRead "T0"
            if ((tmpReader.DtcoProtocol == SCARD_PROTOCOL_T1) && (tmpReader.ActiveProtocol == SCARD_PROTOCOL_T0))
            {
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T1,  Cardreader = T0)", tmpReader.ReaderName));
                // Each of the three sends below drops the APDU's final byte. A longer reply is
                // returned at once, while a two-byte reply falls through to the follow-up request
                // at the end.
                if (ADPU[1] == 0x88)
                {                   
                    // Sending a 22-byte command as 21 bytes leaves off its last byte.
                    Answer = tmpReader.SCardTx(ADPU, 21); //len 22 mean only answer 61 11
                    AnswerLength = Answer.Length;
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T1,  Cardreader = T0) APDU contains \"88\" command - read response from card. AnswerLength: {1}", tmpReader.ReaderName, AnswerLength));                    
                    if (AnswerLength == 2)
                    { }                    
                    else
                    {
                        return 0;
                    }
                }
                if (ADPU[1] == 0xB0)
                {                    
                    // Sends the first 14 bytes.
                    Answer = tmpReader.SCardTx(ADPU, 14);
                    AnswerLength = Answer.Length;
                    Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T1,  Cardreader = T0) APDU contains \"B0\" command - read response from card. AnswerLength: {1}", tmpReader.ReaderName, AnswerLength));                    
                    if (AnswerLength == 2)
                    { }
                    else
                    {
                        return 0;
                    }
                }
                if (ADPU[1] == 0xD6)
                {
                    // Sends everything but the last byte; only a two-byte reply continues to the
                    // follow-up request.
                    Answer = tmpReader.SCardTx(ADPU, Convert.ToUInt32(AdpuLength - 1)); //len without Le, T=0 answers 61 xx
                    AnswerLength = Answer.Length;
                    if (AnswerLength != 2)
                        return 0;
                }
                // The log text says "!=2", but this point is reached when the reply was exactly
                // two bytes, or when the second byte matched none of the three cases.
                Log.writeInfo(String.Format("TCardReader_Read - reader \"{0}\" - protocol difference (Dtco = T1,  Cardreader = T0) AnswerLength !=2, ADPU 0x00C00000 is transmited to card", tmpReader.ReaderName));                
                // Builds 00 C0 00 00 followed by the second status byte. A reply of 61 80 gives 00
                // C0 00 00 80. If none of the three cases ran, Answer still holds the caller's
                // array, and its byte [1] is used.
                ADPU = new Byte[5] { 0x00, 0xC0, 0x00, 0x00, 0x00 };
                ADPU[4] = Answer[1];
                Answer = tmpReader.SCardTx(ADPU, 5);
                AnswerLength = Answer.Length;
                return 0;
            }
            // Reached when DtcoProtocol and ActiveProtocol form none of the three handled pairs,
            // such as an unset value.
            return -1;
        }
        /// <summary>
        /// On a failed select, the select response itself is returned, so callers must check the
        /// status bytes. The length check guards the index reads when a reply is shorter than two
        /// bytes.
        /// </summary>
        public static Byte[] GetCardChipSN(SCardmgr tmpReader)
        {
            Byte[] T1Select = new Byte[7] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x05 };
            Byte[] responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            if (responseBuffer.Length < 2 || (responseBuffer[0] != 0x90 || responseBuffer[1] != 0x00))
                return responseBuffer;
            T1Select = new Byte[5] { 0x00, 0xB0, 0x00, 0x00, 0x04 };
            responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            return responseBuffer;
        }
        /// <summary>
        /// Same select-then-read pattern as GetCardChipSN, with a different select target and read
        /// command.
        /// </summary>
        public static byte[] GetCardId(SCardmgr tmpReader)
        {
            Byte[] T1Select = new Byte[7] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x02 };
            Byte[] responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            if (responseBuffer.Length < 2 || (responseBuffer[0] != 0x90 || responseBuffer[1] != 0x00))
                return responseBuffer;
            T1Select = new Byte[5] { 0x00, 0xB0, 0x00, 0x01, 0x08 };
            responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            return responseBuffer;
        }
        public static Byte[] GetCardNumber(SCardmgr tmpReader)
        {
            // Runs three steps and returns the first response not starting with 0x90 0x00, or else
            // the final read's response.
            Byte[] T1Select = new Byte[11] { 0x00, 0xA4, 0x04, 0x0C, 0x06, 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
            Byte[] responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            if (responseBuffer.Length < 2 || (responseBuffer[0] != 0x90 || responseBuffer[1] != 0x00))
                return responseBuffer;
            T1Select = new Byte[7] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x05, 0x20 };
            responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            if (responseBuffer.Length < 2 || (responseBuffer[0] != 0x90 || responseBuffer[1] != 0x00))
                return responseBuffer;
            T1Select = new Byte[5] { 0x00, 0xB0, 0x00, 0x01, 0x10 };
            responseBuffer = new Byte[255];
            responseBuffer = tmpReader.SCardTx(T1Select, Convert.ToUInt32(T1Select.Length));
            return responseBuffer;
        }
    }
}
