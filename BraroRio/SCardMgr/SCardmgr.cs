using System;
using System.Collections.Generic;
using System.Text;
using Trakm8Utility.PCSC;

namespace BraroRio
{
    /// <summary>
    /// a smart-card reader and the card in it, over PC/SC
    /// </summary>
    public class SCardmgr
    {
        /// <summary>
        /// One context serves every reader; each list and connect call uses it, and initialize
        /// replaces it.
        /// </summary>
        private static IntPtr context = IntPtr.Zero;
        /// <summary>
        /// Static, so it holds the protocol of whichever reader connected or was reset last.
        /// </summary>
        private static uint lastActiveProtocol;

        public string ReaderName;
        /// <summary>
        /// key of the reader (its name)
        /// </summary>
        public string ID;
        /// <summary>
        /// answer to reset of the card, hex
        /// </summary>
        public string ATR = "";
        /// <summary>
        /// handle of the connected card, 0 when there is none
        /// </summary>
        public long CardHandle;
        public bool HasCard;
        public bool IsLocked;
        /// <summary>
        /// uid of the message that locked the card
        /// </summary>
        public string T8 = "";
        public System.Timers.Timer CountDown = new System.Timers.Timer();
        /// <summary>
        /// protocol the tachograph uses (1 = T=0, 2 = T=1)
        /// </summary>
        public int DtcoProtocol;
        /// <summary>
        /// protocol of the connection to the card (1 = T=0, 2 = T=1)
        /// </summary>
        public int ActiveProtocol;
        public byte[] T0T1Buffer;
        public int T0T1Len;

        /// <summary>
        /// protocol of the card connected last
        /// </summary>
        public static uint GetActiveProtocol
        {
            get { return lastActiveProtocol; }
        }

        public SCardmgr(string readerName)
        {
            ReaderName = readerName;
            ID = readerName;
        }

        /// <summary>
        /// establish the PC/SC context (again)
        /// </summary>
        public static bool initialize()
        {
            // The earlier context is released before a new one is established, so repeated calls
            // on device events do not pile up contexts.
            if (context != IntPtr.Zero)
                WinSCard.SCardReleaseContext(context);
            context = IntPtr.Zero;
            return WinSCard.Result(WinSCard.SCardEstablishContext((IntPtr)WinSCard.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, ref context)) == 0;
        }

        /// <summary>
        /// the readers of the system, each connected to its card when it has one
        /// </summary>
        public static List<SCardmgr> getReadersList()
        {
            List<SCardmgr> readers = new List<SCardmgr>();
            IntPtr length = IntPtr.Zero;
            if (WinSCard.Result(WinSCard.SCardListReaders(context, null, null, ref length)) != 0)
                return readers;
            // Two-call pattern: the first call only reports the size of the name list, and the
            // second fills a buffer of that size. Any failure gives an empty list.
            byte[] names = new byte[(long)length];
            if (WinSCard.Result(WinSCard.SCardListReaders(context, null, names, ref length)) != 0)
                return readers;
            // The names are NUL-separated and end with an extra NUL. RemoveEmptyEntries drops the
            // empty tails, so "A\0B\0\0" gives "A" and "B".
            foreach (string name in Encoding.ASCII.GetString(names).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SCardmgr reader = new SCardmgr(name);
                // Each listed reader is connected right away, and HasCard is true only when that
                // connect succeeded.
                reader.HasCard = reader.openCard();
                readers.Add(reader);
            }
            return readers;
        }

        /// <summary>
        /// connect to the card (T=0 or T=1) and read its ATR
        /// </summary>
        public bool openCard()
        {
            // A connected reader keeps its handle, so a second call never opens another one.
            if (CardHandle != 0)
                return true;
            IntPtr card = IntPtr.Zero, protocol = IntPtr.Zero;
            if (WinSCard.Result(WinSCard.SCardConnect(context, ReaderName, (IntPtr)WinSCard.SCARD_SHARE_SHARED,
                (IntPtr)(WinSCard.SCARD_PROTOCOL_T0 | WinSCard.SCARD_PROTOCOL_T1), ref card, ref protocol)) != 0)
                return false;
            CardHandle = (long)card;
            setProtocol(protocol);
            readAtr();
            return true;
        }

        private void setProtocol(IntPtr protocol)
        {
            ActiveProtocol = (int)WinSCard.Result(protocol);
            lastActiveProtocol = (uint)ActiveProtocol;
        }

        private void readAtr()
        {
            // 36 bytes covers the longest ATR ISO 7816-3 allows, which is 33 bytes.
            byte[] atr = new byte[36];
            IntPtr readerLength = IntPtr.Zero, state = IntPtr.Zero, protocol = IntPtr.Zero, atrLength = (IntPtr)atr.Length;
            // ATR changes only when the status call succeeds; otherwise the previous value stays.
            // Bytes 3B 02 give "3B02".
            if (WinSCard.Result(WinSCard.SCardStatus((IntPtr)CardHandle, null, ref readerLength, ref state, ref protocol, atr, ref atrLength)) == 0)
                ATR = BitConverter.ToString(atr, 0, (int)WinSCard.Result(atrLength)).Replace("-", "");
        }

        /// <summary>
        /// disconnect from the card, leaving it as it is
        /// </summary>
        public bool closeCard()
        {
            if (CardHandle == 0)
                return true;
            bool closed = WinSCard.Result(WinSCard.SCardDisconnect((IntPtr)CardHandle, (IntPtr)WinSCard.SCARD_LEAVE_CARD)) == 0;
            // The handle is cleared even when disconnecting failed, so the next openCard connects
            // afresh.
            CardHandle = 0;
            return closed;
        }

        /// <summary>
        /// reset the card (connecting to it when needed) and read its ATR again
        /// </summary>
        public bool RESET()
        {
            if (CardHandle == 0)
                return openCard();
            IntPtr protocol = IntPtr.Zero;
            // This is a warm reset over the same handle. When it fails, the code falls back to a
            // full disconnect and connect.
            if (WinSCard.Result(WinSCard.SCardReconnect((IntPtr)CardHandle, (IntPtr)WinSCard.SCARD_SHARE_SHARED,
                (IntPtr)(WinSCard.SCARD_PROTOCOL_T0 | WinSCard.SCARD_PROTOCOL_T1), (IntPtr)WinSCard.SCARD_RESET_CARD, ref protocol)) != 0)
            {
                closeCard();
                return openCard();
            }
            setProtocol(protocol);
            readAtr();
            return true;
        }

        /// <summary>
        /// send an APDU to the card (connecting to it when needed)
        /// </summary>
        /// <returns>the card's answer with its status word; empty when the transmission failed</returns>
        public byte[] SCardTx(byte[] apdu, uint length)
        {
            if (CardHandle == 0)
                openCard();
            // Room for 256 data bytes plus the two status bytes.
            byte[] answer = new byte[258];
            IntPtr answerLength = (IntPtr)answer.Length;
            IntPtr request = WinSCard.IoRequest(ActiveProtocol == WinSCard.SCARD_PROTOCOL_T1 ? WinSCard.SCARD_PROTOCOL_T1 : WinSCard.SCARD_PROTOCOL_T0);
            try
            {
                // No receive PCI is asked for. Any failure yields an empty array, including when
                // openCard above could not connect.
                if (WinSCard.Result(WinSCard.SCardTransmit((IntPtr)CardHandle, request, apdu, (IntPtr)length, IntPtr.Zero, answer, ref answerLength)) != 0)
                    return new byte[0];
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(request);
            }
            // Trim the buffer to the length the card actually returned.
            Array.Resize(ref answer, (int)WinSCard.Result(answerLength));
            return answer;
        }
    }
}
