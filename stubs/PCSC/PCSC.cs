// Stand-in for pcsc-sharp (namespace PCSC), which is not served as a package: the members that BraroRio calls.
// SCardMonitor watches readers through the PC/SC API of the system (winscard.dll on Windows, Debian's libpcsclite
// under Mono) and raises CardInserted and CardRemoved when a card comes or goes.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCSC
{
    /// <summary>
    /// Only System is defined, with the PC/SC value 2. pcsc-sharp's SCardScope also has User and
    /// Terminal.
    /// </summary>
    public enum SCardScope
    {
        System = 2
    }

    /// <summary>
    /// state of a reader (SCARD_STATE_*)
    /// </summary>
    [Flags]
    public enum SCRState
    {
        Unaware = 0,
        Ignore = 1,
        Changed = 2,
        Unknown = 4,
        Unavailable = 8,
        Empty = 16,
        Present = 32,
        AtrMatch = 64,
        Exclusive = 128,
        InUse = 256,
        Mute = 512,
        Unpowered = 1024
    }

    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message)
        {
        }
    }

    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; private set; }

        public CardStatusEventArgs(string readerName)
        {
            ReaderName = readerName;
        }
    }

    /// <summary>
    /// Nothing in this stub creates these arguments, and SCardMonitor here has no StatusChanged
    /// event. pcsc-sharp's SCardMonitor raises StatusChanged with this kind of argument.
    /// </summary>
    public class StatusChangeEventArgs : EventArgs
    {
        public string ReaderName { get; private set; }
        public SCRState NewState { get; private set; }
    }

    public delegate void CardInsertedEvent(object sender, CardStatusEventArgs e);
    public delegate void CardRemovedEvent(object sender, CardStatusEventArgs e);
    public delegate void MonitorExceptionEvent(object sender, PCSCException ex);

    /// <summary>
    /// resource manager context of PC/SC; the monitor establishes its own with the scope it is given
    /// </summary>
    public class SCardContext
    {
    }

    /// <summary>
    /// watches readers in a thread of its own
    /// </summary>
    public class SCardMonitor
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct ReaderState
        {
            public string reader;
            public IntPtr userData;
            public IntPtr currentState;
            public IntPtr eventState;
            public IntPtr atrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] atr;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WindowsReaderState
        {
            public string reader;
            public IntPtr userData;
            public int currentState;
            public int eventState;
            public int atrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] atr;
        }

        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        private static extern IntPtr EstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        private static extern IntPtr ReleaseContext(IntPtr context);
        [DllImport("winscard.dll", EntryPoint = "SCardCancel")]
        private static extern IntPtr CancelContext(IntPtr context);
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        private static extern int GetStatusChangeWindows(IntPtr context, int timeout, [In, Out] WindowsReaderState[] states, int count);

        private const long SCARD_E_TIMEOUT = 0x8010000A;
        private const long SCARD_E_CANCELLED = 0x80100002;
        private static readonly bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private SCardScope scope;
        private IntPtr context = IntPtr.Zero;
        private Thread thread;
        private volatile bool cancelled;

        public event CardInsertedEvent CardInserted;
        public event CardRemovedEvent CardRemoved;
        public event MonitorExceptionEvent MonitorException;

        public SCardMonitor(SCardContext context, SCardScope scope)
        {
            this.scope = scope;
        }

        /// <summary>
        /// start watching the readers
        /// </summary>
        public void Start(string[] readerNames)
        {
            Cancel();
            long result = (long)EstablishContext((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out context) & 0xFFFFFFFF;
            if (result != 0)
                throw new PCSCException(string.Format("Cannot establish the PC/SC context (0x{0:X8})", result));
            cancelled = false;
            thread = new Thread(() => watch(readerNames, context));
            thread.IsBackground = true;
            thread.Start();
        }

        private long getStatusChange(IntPtr context, string[] names, SCRState[] states)
        {
            long result;
            if (windows)
            {
                WindowsReaderState[] readers = new WindowsReaderState[names.Length];
                for (int i = 0; i < names.Length; i++)
                    readers[i] = new WindowsReaderState { reader = names[i], currentState = (int)states[i], atr = new byte[36] };
                result = GetStatusChangeWindows(context, -1, readers, readers.Length) & 0xFFFFFFFFL;
                for (int i = 0; i < names.Length && result == 0; i++)
                    states[i] = (SCRState)(readers[i].eventState & 0xFFFF);
            }
            else
            {
                ReaderState[] readers = new ReaderState[names.Length];
                for (int i = 0; i < names.Length; i++)
                    readers[i] = new ReaderState { reader = names[i], currentState = (IntPtr)(int)states[i], atr = new byte[33] };
                result = (long)GetStatusChange(context, (IntPtr)(-1), readers, (IntPtr)readers.Length) & 0xFFFFFFFFL;
                for (int i = 0; i < names.Length && result == 0; i++)
                    states[i] = (SCRState)((long)readers[i].eventState & 0xFFFF);
            }
            return result;
        }

        private void watch(string[] names, IntPtr context)
        {
            SCRState[] states = new SCRState[names.Length];
            bool[] present = new bool[names.Length];
            bool first = true;
            while (!cancelled)
            {
                for (int i = 0; i < states.Length; i++)
                    states[i] &= ~SCRState.Changed;
                long result = getStatusChange(context, names, states);
                if (cancelled || result == SCARD_E_CANCELLED)
                    break;
                if (result == SCARD_E_TIMEOUT)
                    continue;
                if (result != 0)
                {
                    if (MonitorException != null)
                        MonitorException(this, new PCSCException(string.Format("SCardGetStatusChange failed (0x{0:X8})", result)));
                    break;
                }
                for (int i = 0; i < names.Length; i++)
                {
                    bool now = (states[i] & SCRState.Present) != 0;
                    if (now && !present[i] && !first && CardInserted != null)
                        CardInserted(this, new CardStatusEventArgs(names[i]));
                    if (!now && present[i] && CardRemoved != null)
                        CardRemoved(this, new CardStatusEventArgs(names[i]));
                    present[i] = now;
                }
                first = false;
            }
            ReleaseContext(context);
        }

        /// <summary>
        /// stop watching
        /// </summary>
        public void Cancel()
        {
            if (thread == null)
                return;
            cancelled = true;
            CancelContext(context);
            thread.Join();
            thread = null;
        }
    }
}
