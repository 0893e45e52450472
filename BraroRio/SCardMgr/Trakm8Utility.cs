using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Trakm8Utility
{
    /// <summary>
    /// helpers of the card reader
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// is a network connection up (an interface other than loopback or tunnel)
        /// </summary>
        public static bool CheckConnection()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;
            // Loopback and tunnel interfaces can be up without any outside link, so they do not
            // count. An interface that is up does not prove the internet is reachable.
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                if (network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && network.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    return true;
            return false;
        }
    }
}

namespace Trakm8Utility.PCSC
{
    /// <summary>
    /// the PC/SC API of the system (winscard.dll; Debian's libpcsclite under Mono, mapped in SCardMgr.dll.config)
    /// </summary>
    /// <remarks>
    /// DWORD and LONG are 32-bit on Windows and 64-bit on 64-bit Linux: they are passed as IntPtr,
    /// whose low 32 bits are the value on both
    /// </remarks>
    public static class WinSCard
    {
        /// <summary>
        /// These values are passed unchanged to the native library and must match its headers.
        /// </summary>
        public const int SCARD_SCOPE_SYSTEM = 2;
        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_PROTOCOL_T0 = 1;
        public const int SCARD_PROTOCOL_T1 = 2;
        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_RESET_CARD = 1;

        [DllImport("winscard.dll")]
        public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context);
        [DllImport("winscard.dll")]
        public static extern IntPtr SCardReleaseContext(IntPtr context);
        /// <summary>
        /// With CharSet.Ansi the runtime binds the ANSI entry point on Windows, which matches the
        /// ASCII decoding of the reader names in getReadersList.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr readersLength);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols, ref IntPtr card, ref IntPtr activeProtocol);
        [DllImport("winscard.dll")]
        public static extern IntPtr SCardReconnect(IntPtr card, IntPtr shareMode, IntPtr preferredProtocols, IntPtr initialization, ref IntPtr activeProtocol);
        [DllImport("winscard.dll")]
        public static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr SCardStatus(IntPtr card, byte[] readerName, ref IntPtr readerLength, ref IntPtr state, ref IntPtr protocol, byte[] atr, ref IntPtr atrLength);
        [DllImport("winscard.dll")]
        public static extern IntPtr SCardTransmit(IntPtr card, IntPtr sendPci, byte[] send, IntPtr sendLength, IntPtr receivePci, byte[] receive, ref IntPtr receiveLength);

        /// <summary>
        /// the 32-bit result of a call
        /// </summary>
        public static uint Result(IntPtr value)
        {
            // Only the low 32 bits are kept, so 0xFFFFFFFF80000001 becomes 0x80000001.
            return (uint)((long)value & 0xFFFFFFFF);
        }

        /// <summary>
        /// SCARD_IO_REQUEST of a protocol in unmanaged memory (two DWORDs)
        /// </summary>
        public static IntPtr IoRequest(int protocol)
        {
            // On Windows a DWORD is 4 bytes even in a 64-bit process; elsewhere it follows the
            // pointer size.
            int dwordSize = Environment.OSVersion.Platform == PlatformID.Win32NT ? 4 : IntPtr.Size;
            // The caller owns this memory and must free it with FreeHGlobal.
            IntPtr request = Marshal.AllocHGlobal(2 * dwordSize);
            if (dwordSize == 4)
            {
                Marshal.WriteInt32(request, protocol);
                // The second field is the length of the whole structure: 8 bytes with 4-byte
                // DWORDs, and 16 with 8-byte ones.
                Marshal.WriteInt32(request, 4, 8);
            }
            else
            {
                Marshal.WriteInt64(request, protocol);
                Marshal.WriteInt64(request, 8, 16);
            }
            return request;
        }
    }
}
