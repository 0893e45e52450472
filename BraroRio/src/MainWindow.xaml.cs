/*
 * Connects local smart-card readers to a remote server that drives the cards through lock, unlock,
 * ATR and APDU messages, each answered from the card in the matching reader. At start-up MyInit
 * loads the settings and logs in through the chosen provider: INSIGHT through InsightApi, or SWIFT
 * through SOAP services. It then enumerates the readers through SCardmgr and starts a one-second
 * DispatcherTimer, whose Timer_Tick polls the server every CheckingInterval ticks and passes
 * messages to ProcessUserMessage (INSIGHT) or ResponseOnMessage (SWIFT). The static fields
 * listOfReaders, dictCardSession and SessionResponse hold the state shared by the UI thread, WMI
 * device events, PC/SC card events and the per-reader keep-alive timers. A locked reader is
 * unlocked and its card closed when no request renews its System.Timers.Timer within TimeOut. A
 * second timer fetches tacho files for SWIFT around a configured time of day.
 */
using MahApps.Metro;
using MahApps.Metro.Controls.Dialogs;
using PCSC;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Threading;

using BraroRio.Utility;
using BrateVan.WebServicesBase;
using System.Configuration;
using System.Net;
using System.Web.Script.Serialization;
using BraroRio.lanlavia.Session;
using BraroRio.lanlavia.Message;

using System.Text;
using BraroRio.lanlavia;
using System.Xml.Serialization;

using System.Collections;
using System.Reflection;
using System.Linq;
using System.Management;

using System.Timers;
using System.IO;
using BraroRio.Entities;

namespace BraroRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        #region VARIABLES
        #region FORMS
        /// <summary>
        /// Dashboard window created in MyInit. ReDraw(listOfReaders) repaints the reader states
        /// after each lock, unlock, card change or device change, so every path that alters a
        /// reader's state ends with a redraw.
        /// </summary>
        private Dashboard frmDashBoard;
        private SettingsForm frmSettings;
        /// <summary>
        /// Dialog used for the close confirmation in MetroWindow_Closing and for reporting failures
        /// inside Add2Log and Add2ErrLog. It is created in MyInit after the settings dialog has
        /// closed.
        /// </summary>
        private MyMessageBox MessageBoxForm;
        #endregion

        #region SMARTCARD
        /// <summary>
        /// PC/SC monitor that raises the card inserted and removed events for the readers it was
        /// started on. Each device event cancels it and builds a new one. It is null when
        /// CreateMonitoring failed.
        /// </summary>
        public SCardMonitor PCSC_Monitor;
        #endregion

        #region OTHERS
        /// <summary>
        /// Readers returned by SCardmgr.getReadersList. The UI thread, WMI device events, PC/SC
        /// monitor events and keep-alive timer threads all read it. Device events replace the whole
        /// list with a fresh getReadersList result, and MyInit sets it to an empty list when
        /// SCardmgr cannot be initialised.
        /// </summary>
        public static List<SCardmgr> listOfReaders;
        /// <summary>
        /// Gate flags passed as the second argument of Add2Console and Add2Log: a line is written
        /// only when its flag is true. MyInit forces both to true. WRITING_DEBUG then follows the
        /// "Logging" checkbox through its Checked and Unchecked handlers.
        /// </summary>
        public static bool DEBUG_MODE;
        public static bool WRITING_DEBUG;
        /// <summary>
        /// One-second UI timer that advances the progress bar and, once TimerCounter passes
        /// CheckingInterval, runs a poll. Callers stop and restart it so that a new interval starts
        /// counting from zero.
        /// </summary>
        public DispatcherTimer Timer;
        /// <summary>
        /// Timer for tacho automatic downloader.
        /// </summary>
        private DispatcherTimer TimerTachoDownloader;
        /// <summary>
        /// Number of one-second ticks counted since the last poll. Timer_Tick compares it with
        /// CheckingInterval, and it is reset to 0 whenever a lock or unlock changes the interval.
        /// </summary>
        private int TimerCounter;

        /// <summary>
        /// Indicator of login to endpoint.
        /// </summary>
        public static bool Authenticated;

        public static string _SessionUrl;
        /// <summary>
        /// SOAP session client. Each call to Login creates a new one and stores it here, and Logout
        /// later uses that same field for its timeout and logout call.
        /// </summary>
        private static tm8Session1 _SessionService;

        public string UserName;
        public string Password;
        public int CheckingInterval;
        public AuthenticationProvider SessionProvider;
        public string DebugFilePath;
        public string DebugFolderPath;

        public string TachoStoragePath;
        public string TachoDayRange;
        public int TachoHours;
        public int TachoMinutes;
        public TimeSpan TimeOut;

        /// <summary>
        /// Temporary user settings.
        /// </summary>
        private UserSettings _currentSettings;

        /// <summary>
        /// Maps a reader ID to the CardSession returned when that reader's card was registered with
        /// Insight. RegisterCardToInsight replaces any earlier entry, card removal deletes the
        /// reader's entry, and both device events clear the whole map. ProcessInsightTachoData
        /// polls only readers that have an entry here.
        /// </summary>
        public static Dictionary<string, CardSession> dictCardSession = new Dictionary<string, CardSession>();

        /// <summary>
        /// Login state shared by both providers. For SWIFT it holds the server's login response,
        /// whose session_id is sent with every SOAP call. For INSIGHT error_code is set to "0" with
        /// an empty session_id on success, or to "3" with the error text stored in session_id on
        /// failure.
        /// </summary>
        public static LoginResponse1 SessionResponse = new LoginResponse1();
        /// <summary>
        /// Inserted is given the explicit value 2, so Removed takes the next value, 3.
        /// </summary>
        public enum EventType { Inserted = 2, Removed }
        #endregion

        #region COLORS
        /// <summary>
        /// Static brushes created without a colour. MyInit assigns their RGB values. Print uses the
        /// gray and light-blue brushes to colour console selections, and the checkbox handlers use
        /// red and green for the logging label.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush ColorRed = new System.Windows.Media.SolidColorBrush();
        public static System.Windows.Media.SolidColorBrush ColorGreen = new System.Windows.Media.SolidColorBrush();
        public static System.Windows.Media.SolidColorBrush ColorGray = new System.Windows.Media.SolidColorBrush();
        public static System.Windows.Media.SolidColorBrush ColorLightBlue = new System.Windows.Media.SolidColorBrush();
        #endregion

        /// <summary>
        /// Polling interval, in seconds, applied on the SWIFT path while a reader is locked; the
        /// constructor sets it to 5 after MyInit. With 5, Timer_Tick counts 0 to 5 and polls on the
        /// sixth tick, so lock traffic is fetched about every six seconds.
        /// </summary>
        private readonly int CHECK_INTERVAL_AFTER_LOCK;
        /// <summary>
        /// Length of the console text before the newest line was appended. Print uses it to select
        /// the old text and the new line separately so each can be given its own highlight brush.
        /// </summary>
        private int lengthBefore;
        #endregion

        #region VIRTUAL METHODS
        /// <summary>
        /// MainWindow constructor.
        /// </summary>
        public MainWindow()
        {
            // A second process with the same name ends start-up here, before any UI, timer or
            // device watcher is created.
            if (IsApplicationRunning())
            {
                Application.Current.Shutdown();
                return;
            }
            InitializeComponent();

            // Unhandled exceptions on the UI dispatcher are logged and shown in a box instead of
            // ending the process; see Current_DispatcherUnhandledException.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            // Restricts outgoing HTTPS to TLS 1.1 and 1.2 for the whole process. It is set before
            // MyInit, so the first login request already uses these protocols.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // MyInit must run before CreateMonitoring because it fills listOfReaders, the list
            // whose reader names the PC/SC monitor is started on.
            MyInit();

            #region MONITOR DEVICE EVENTS
            // Create event watchers to monitor connection and removal of devices
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'");
            // WMI checks every 2 seconds (WITHIN 2) for new Plug and Play entities whose ClassGuid
            // equals the GUID in the query. The events arrive on a WMI thread, not on the UI
            // thread, which is why the handlers marshal their UI work.
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(query);
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInserted_Event);
            insertWatcher.Start();
            // Watch for device removal
            WqlEventQuery query2 = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'");
            // A matching query for deletion events feeds DeviceRemoved_Event. That handler
            // rebuilds the reader list the same way the insertion handler does.
            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(query2);
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemoved_Event);
            removeWatcher.Start();

            // If MyInit returned early after an SCardmgr failure, the list is empty.
            // CreateMonitoring then returns a monitor that has no handlers and was never started.
            PCSC_Monitor = CreateMonitoring(listOfReaders);
            #endregion
            CHECK_INTERVAL_AFTER_LOCK = 5;
        }
        #endregion

        #region GENERIC METHODS
        /// <summary>
        /// Check if app is running.
        /// </summary>
        /// <returns></returns>
        private bool IsApplicationRunning()
        {
            // GetProcessesByName includes the current process, so a count above 1 means another
            // process with the same name is running. Example: one running copy plus this one gives
            // 2, so the message box appears and the method returns true.
            string currentName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            System.Diagnostics.Process[] list = System.Diagnostics.Process.GetProcessesByName(currentName);
            if (list.Length > 1)
            {
                MessageBox.Show("Application is already running.");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Initialization of the main form, load or reload settings.
        /// </summary>
        private void MyInit()
        {
            // Settings come from WS.LoadUserSettings, not from the private LoadUserSettings
            // further below. The log folder is set before any Add2Log call so that the first log
            // lines land in the configured folder.
            _currentSettings = WS.LoadUserSettings();
            Log.folder = _currentSettings.DebugFolderPath;
            Authenticated = AuthenticationByProvider(_currentSettings.SessionProvider);

            List<int> listOid;
            // For INSIGHT, a saved default organisation is kept only if it is among the
            // organisation IDs read from the JWT. Otherwise it becomes -1, and -1 forces the
            // settings dialog below.
            if (Authenticated && _currentSettings.DefaultOrganisation > -1 && _currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                listOid = InsightApi.GetOidListFromJWT();
                if (!listOid.Contains(_currentSettings.DefaultOrganisation)) _currentSettings.DefaultOrganisation = -1;
            }

            // Shows the settings dialog modally, blocking until it is closed, then reloads the
            // settings and logs in again. There is only this one retry: if the second login fails
            // too, start-up continues with Authenticated false.
            if (!Authenticated || (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT && _currentSettings.DefaultOrganisation == -1))
            {
                frmSettings = new SettingsForm(this);
                frmSettings.ShowDialog();
                _currentSettings = WS.LoadUserSettings();

                // SessionResponse must not be null here, because AuthenticationByProvider writes
                // its fields directly on the INSIGHT path.
                if (SessionResponse == null)
                    SessionResponse = new LoginResponse1();

                Authenticated = AuthenticationByProvider(_currentSettings.SessionProvider);
            }

            frmDashBoard = new Dashboard(this);
            MessageBoxForm = new MyMessageBox();

            // Both gates are switched on here, so the banner and endpoint lines below are always
            // written, whatever the saved settings say.
            DEBUG_MODE = true;
            WRITING_DEBUG = true;

            Add2Console("***********************************", WRITING_DEBUG);
            Add2Console("EXTRA DEBUG INFORMATION ON", WRITING_DEBUG);

            // The console gets the Insight URL for INSIGHT, or the login, message and tacho URLs
            // otherwise; the same lines are then repeated into the log file.
            if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                Add2Console(string.Format("INSIGHT ENDPOINT: {0}", WS.URL_INSIGHT), WRITING_DEBUG);
            }
            else
            {
                Add2Console(string.Format("LOGIN ENDPOINT: {0}", WS.URL_LOGIN), WRITING_DEBUG);
                Add2Console(string.Format("MESSAGE ENDPOINT: {0}", WS.URL_MESSAGE), WRITING_DEBUG);
                Add2Console(string.Format("TACHO ENDPOINT: {0}", WS.URL_TACHO), WRITING_DEBUG);
            }
            Add2Console(string.Format("Debug folder: {0}", _currentSettings.DebugFolderPath), WRITING_DEBUG);
            Add2Console("***********************************", WRITING_DEBUG);

            Add2Log("***********************************", WRITING_DEBUG);
            Add2Log("EXTRA DEBUG INFORMATION ON", WRITING_DEBUG);

            if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                Add2Log(string.Format("INSIGHT ENDPOINT: {0}", WS.URL_INSIGHT), WRITING_DEBUG);
            }
            else
            {
                Add2Log(string.Format("LOGIN ENDPOINT: {0}", WS.URL_LOGIN), WRITING_DEBUG);
                Add2Log(string.Format("MESSAGE ENDPOINT: {0}", WS.URL_MESSAGE), WRITING_DEBUG);
                Add2Log(string.Format("TACHO ENDPOINT: {0}", WS.URL_TACHO), WRITING_DEBUG);
            }
            Add2Log(string.Format("Debug folder: {0}", _currentSettings.DebugFolderPath), WRITING_DEBUG);
            Add2Log("***********************************", WRITING_DEBUG);

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ColorRed.Color = System.Windows.Media.Color.FromRgb(182, 11, 11);
            ColorGreen.Color = System.Windows.Media.Color.FromRgb(22, 105, 35);
            ColorGray.Color = System.Windows.Media.Color.FromRgb(130, 130, 130);
            ColorLightBlue.Color = System.Windows.Media.Color.FromRgb(110, 214, 240);
            // Setting IsChecked raises chbxWriteDebug_Checked, which sets WRITING_DEBUG again and
            // shows the green "Logging ON" label.
            chbxWriteDebug.IsChecked = true;
            TimerCounter = 0;

            #region TIMER
            // The timer ticks every second on the UI thread. Timer_Tick reads
            // _currentSettings.CheckingInterval on each tick, so later changes to the interval
            // take effect without recreating the timer.
            Timer = new DispatcherTimer();
            Timer.Tick += new EventHandler(Timer_Tick);
            Timer.Interval = new TimeSpan(0, 0, 1);
            Timer.Start();
            #endregion

            // The progress bar counts ticks from 0 up to CheckingInterval, matching the countdown
            // shown in StatusText.
            MyProgressBar.Maximum = _currentSettings.CheckingInterval;
            MyProgressBar.Value = 0;

            #region INITIALIZE
            Version version = null;
            Assembly currAsm = System.Reflection.Assembly.GetExecutingAssembly();
            // A network-deployed (ClickOnce) application reports its deployment version. Otherwise
            // the version of the executing assembly is used.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            else
            {
                if (currAsm != null)
                {
                    //Get the Version of the currently executed Assembly.
                    version = currAsm.GetName().Version;
                }
            }

            string cardReaderVersion = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);

            Add2Console(string.Format("Welcome in CardReader v.{0}.{1}", cardReaderVersion, version.Revision), DEBUG_MODE);
            Add2Console(string.Format(".NET version: {0}", Environment.Version), DEBUG_MODE);

            Add2Log(string.Format("CardReader v.{0}.{1}", cardReaderVersion, version.Revision), DEBUG_MODE);
            Add2Log(string.Format(".NET version: {0}", Environment.Version), DEBUG_MODE);

            if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                Add2Console("Card reader end point:", DEBUG_MODE);
                Add2Console(string.Format("   Insight -\"{0}\"", WS.URL_INSIGHT), DEBUG_MODE);
                Add2Log("-------------------------------", true);
                Add2Log(string.Format("Insight end point: \"{0}\"", WS.URL_INSIGHT), true);
                Add2Log("-------------------------------", true);
            }
            else
            {
                Add2Console("Card reader end points:", DEBUG_MODE);
                Add2Console(string.Format("   Session -\"{0}\"", WS.URL_LOGIN), DEBUG_MODE);
                Add2Console(string.Format("   Message -\"{0}\"", WS.URL_MESSAGE), DEBUG_MODE);
                Add2Console(string.Format("   Tacho -\"{0}\"", WS.URL_TACHO), DEBUG_MODE);
                Add2Log("-------------------------------", true);
                Add2Log(string.Format("Session end point: \"{0}\"", WS.URL_LOGIN), true);
                Add2Log(string.Format("Message end point: \"{0}\"", WS.URL_MESSAGE), true);
                Add2Log(string.Format("Tacho end point: \"{0}\"", WS.URL_TACHO), true);
                Add2Log("-------------------------------", true);
            }
            // The window title combines the three-part version with WS.TITLE_SUFFIX.
            Title = "Card Reader " + cardReaderVersion + " " + WS.TITLE_SUFFIX;


            // SCardmgr.initialize must run before getReadersList. On failure the list is set to
            // empty and MyInit returns, which skips the connection check, the tacho download timer
            // and the dashboard display; the main window still opens.
            try
            {
                Add2Console("Initializing SCardMgr.dll", DEBUG_MODE);
                Add2Log("Initializing SCardMgr.dll", WRITING_DEBUG);
                SCardmgr.initialize();
                listOfReaders = SCardmgr.getReadersList();
            }
            catch (Exception ex)
            {
                Add2ErrLog(ex);
                Add2Console("There is problem with SCardMgr.dll.", true);
                Add2Log("There is problem with SCardMgr.dll.", true);
                listOfReaders = new List<SCardmgr>();
                return; // Close or exit from the application is not good solution, because the user might starts CardReader without device.
            }

            if (listOfReaders.Count == 0)
            {
                Add2Console("No Card Readers found.", true);
                Add2Log("No Card Readers found.", true);
            }

            // A CardHandle of 0 marks a reader without a card. A reader that already holds a card
            // at start-up is registered with Insight immediately, so it has a dictCardSession
            // entry before the first poll.
            for (int i = listOfReaders.Count - 1; i >= 0; i--)
            {
                if (listOfReaders[i].CardHandle == 0)
                {
                    listOfReaders[i].HasCard = false;
                }
                else
                {
                    listOfReaders[i].HasCard = true;
                    if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
                        RegisterCardToInsight(listOfReaders[i]);
                }

                Add2Log(string.Format("Reader {0} (id {1}) has property 'HasCard' set to {2}",
                                        listOfReaders[i].ReaderName,
                                        listOfReaders[i].ID,
                                        listOfReaders[i].HasCard), WRITING_DEBUG);
            }

            // The connectivity check only writes to the console and log; nothing below depends on
            // its result.
            if (Trakm8Utility.Utility.CheckConnection())
            {
                Add2Console("Internet connection is available.", true);
                Add2Log("Internet connection is available.", true);
            }
            else
            {
                Add2Console("No Internet connection.", true);
                Add2Log("No Internet connection.", true);
            }

            #region AUTOMATIC DOWNLOAD
            // The downloader ticks once a minute. TimerTachoDownloader_Tick decides on each tick
            // whether the current minute falls inside the configured download window.
            TimerTachoDownloader = new DispatcherTimer();
            TimerTachoDownloader.Tick += new EventHandler(TimerTachoDownloader_Tick);
            TimerTachoDownloader.Interval = new TimeSpan(0, 1, 0);
            TimerTachoDownloader.Start();
            #endregion
            #endregion
            // The dashboard is redrawn with the initial reader states and then shown.
            frmDashBoard.ReDraw(listOfReaders);
            frmDashBoard.Show();
        }

        private void LogInformation()
        {
            try
            {
                // Sends one record containing the user, domain, 64-bit flag, machine name and OS
                // version through MyMySql.Insert001. Every exception is swallowed, so a failed
                // insert never reaches the caller.
                MyMySql.Insert001("CardReader", "login",
                    string.Format("user:{0}, domain:{1}, 64bit:{2}, machine:{3}, OS:{4}",
                    Environment.UserName,
                    Environment.UserDomainName,
                    Environment.Is64BitOperatingSystem,
                    Environment.MachineName,
                    Environment.OSVersion));
            }
            catch { }
        }

        private bool AuthenticationByProvider(AuthenticationProvider provider)
        {
            // The switch reads the provider stored in _currentSettings. Any provider value other
            // than INSIGHT and SWIFT leaves the result false.
            bool authenticated = false;

            switch (_currentSettings.SessionProvider)
            {
                case AuthenticationProvider.INSIGHT:
                    // InsightApi.Login returns an error text. Null or empty means success; any
                    // text is stored in session_id so later code can still show why the login
                    // failed.
                    string error = InsightApi.Login(_currentSettings.UserName, _currentSettings.Password);
                    authenticated = string.IsNullOrEmpty(error);
                    if (authenticated)
                    {
                        SessionResponse.error_code = "0";
                        SessionResponse.session_id = string.Empty;
                    }
                    else
                    {
                        SessionResponse.error_code = "3";
                        SessionResponse.session_id = error;
                    }

                    break;
                case AuthenticationProvider.SWIFT:
                    // The SWIFT login replaces SessionResponse through the ref argument with the
                    // server's response, or with an empty response when the call throws.
                    authenticated = Login(_currentSettings.UserName, _currentSettings.Password, ref SessionResponse);
                    break;
            }
            return authenticated;
        }
        #endregion

        #region INNER
        /// <summary>
        /// Recur dump route for listed assembly.
        /// </summary>
        /// <param name="assm"></param>
        /// <param name="alreadyLoaded"></param>
        /// <param name="indent"></param>
        private static void DumpAssembly(Assembly assm, Hashtable alreadyLoaded, int indent)
        {
            // Writes an indented tree of an assembly and its references to the standard console.
            // alreadyLoaded, keyed by full name, stops cycles and repeats: an assembly seen before
            // is printed once more in brackets and not descended into. Each level indents two more
            // spaces, so a reference of a reference starts at column 4.
            Console.Write(new string(' ', indent));
            AssemblyName an = assm.GetName();
            if (alreadyLoaded.Contains(an.FullName))
            {
                Console.WriteLine("[{0}:{1}]", an.Name, an.Version);
                return;
            }
            alreadyLoaded[an.FullName] = an.FullName;
            Console.WriteLine(an.Name + ":" + an.Version);
            foreach (AssemblyName referenced in assm.GetReferencedAssemblies())
            {
                try
                {
                    // A reference that fails to load is reported by DumpError, and the loop goes
                    // on with the remaining references.
                    Assembly next = Assembly.Load(referenced);
                    DumpAssembly(next, alreadyLoaded, indent + 2);
                }
                catch (Exception ex)
                {
                    DumpError(ex);
                }
            }
        }

        /// <summary>
        /// Print error.
        /// </summary>
        /// <param name="e"></param>
        private static void DumpError(Exception e)
        {
            // Prints the message in red followed by a blank line, then resets the colour so later
            // console output uses the default colours.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Error: {0}", e.Message);
            Console.WriteLine();
            Console.ResetColor();
        }

        /// <summary>
        /// Communcation of two smart cards using Smart Card Reader.
        /// </summary>
        private void TestCommunication()
        {
            // Needs at least two readers. It opens both cards, sends a fixed four-byte request
            // through the first reader only, hex-formats the reply and closes both cards. The
            // results are kept only in locals.
            if (listOfReaders.Count < 2) { return; }
            SCardmgr kartaA = listOfReaders[0];
            SCardmgr kartaB = listOfReaders[1];

            bool b = false;
            b = kartaA.openCard();
            b = kartaB.openCard();

            byte[] request = StringToByteArray("0a42c202");
            byte[] buff = kartaA.SCardTx(request, Convert.ToUInt32(request.Length));
            string s = ByteArrayToString(buff);

            b = kartaA.closeCard();
            b = kartaB.closeCard();
        }

        private void RegisterCardToInsight(SCardmgr reader)
        {
            Add2Console(string.Format("Get card chip SN in reader {0}", reader.ID), true);
            Add2Log(string.Format("Get card chip SN in reader {0}", reader.ID), true);
            // The serial-number read returns data followed by a two-byte status word. The hex
            // string is split into a body and its last four characters. Example:
            // "0102030405069000" gives APDUcode "9000" and cardSN "010203040506".
            byte[] bSN = MarkSmith.GetCardChipSN(reader);
            string hex = Convertor.ByteArrayToHex(bSN);
            // When the hex string has at most two characters, the whole string is taken as the
            // code and the serial number is empty.
            string APDUcode = hex.Length > 2 ? hex.Substring(hex.Length - 4, 4) : hex;
            string cardSN = hex.Length > 2 ? hex.Substring(0, hex.Length - 4) : string.Empty;
            CardSession callBack = new CardSession();
            ErrorResponse err;
            // Retry budget for the create-and-register loop below.
            int i = 3;

            // Only status "9000" leads to registration. The other listed codes log a specific
            // message, and any other code logs a generic APDU error.
            switch (APDUcode)
            {
                case "6A82":
                    Add2Console("Data file on card not found (APDU code 0x6A82)", true);
                    Add2Log("Data file on card not found (APDU code 0x6A82)", true);
                    break;
                case "6281":
                case "6400":
                case "6581":
                    Add2Console(string.Format("Card data integrity error (APDU code {0})", APDUcode), true);
                    Add2Log(string.Format("Card data integrity error (APDU code {0})", APDUcode), true);
                    break;
                case "6982":
                    Add2Console("Security condition not satisfied (APDU code 0x6982)", true);
                    Add2Log("Security condition not satisfied (APDU code 0x6982)", true);
                    break;
                case "9000":
                    err = InsightApi.RegisterCard(cardSN, reader.ATR, reader.ID, _currentSettings.DefaultOrganisation, ref callBack);
                    // A 404 means Insight does not know the card, so it is created and then
                    // registered again. A create error other than 409 sets i to 0, so the loop
                    // ends after that one re-register. Each round takes one from i, so at most
                    // three rounds run, and any non-404 register error ends the loop at once.
                    // Trace: register gives 404, create succeeds, register succeeds; err is null,
                    // i is 2, and the loop ends.
                    while (err != null && i > 0)
                    {
                        if (err.StatusCode == 404)
                        {
                            CardCreation cardInfo = new CardCreation();
                            err = InsightApi.CreateCard(cardSN, _currentSettings.DefaultOrganisation, ref cardInfo);

                            if (err != null && err.StatusCode != 409) i = 0;

                            // register again after creating
                            err = InsightApi.RegisterCard(cardSN, reader.ATR, reader.ID, _currentSettings.DefaultOrganisation, ref callBack);

                            i--;
                        }
                        else { i = 0; }
                    }

                    // On success the reader's old session is removed first, so the dictionary
                    // holds at most one CardSession per reader ID and Add cannot throw for a
                    // duplicate key.
                    if (err == null)
                    {
                        if (dictCardSession.ContainsKey(reader.ID)) dictCardSession.Remove(reader.ID);
                        dictCardSession.Add(reader.ID, callBack);
                    }
                    else
                    {
                        Add2Console(string.Format("Unable to register card ({0})", err.Message), true);
                        Add2Log(string.Format("Unable to register card ({0})", err.Message), true);
                    }

                    break;
                default:
                    Add2Console(string.Format("APDU command error, response code: {0}", APDUcode), true);
                    Add2Log(string.Format("APDU command error, response code: {0}", APDUcode), true);
                    break;
            }
        }

        private void ProcessSwiftTachoData()
        {
            // One SWIFT poll: fetch the queued messages, archive the raw response, then act on
            // each message. Any exception is caught and logged, so Timer_Tick still restarts the
            // timer afterwards.
            try
            {
                // checking that Card Reader is connected
                if (listOfReaders.Count == 0)
                {
                    Add2Console("No Card Reader available.", true);
                    return;
                }

                lanlavia.Message.GetUserListenerMessageArrayResponse1 arr = new GetUserListenerMessageArrayResponse1();
                bool b = GetMessage(ref arr);
                if (b)
                {
                    // Each successful fetch is saved as XML in the debug folder. The file name
                    // carries a yyyyMMdd-HHmmss stamp, so the responses can be read back in order.
                    XMLReaderWriter.Save(arr, Path.Combine(_currentSettings.DebugFolderPath, string.Format(@"wsGetUserListenerMessageArray1_response_{0}.xml", DateTime.Now.ToString("yyyyMMdd-HHmmss"))));
                    // ResponseOnMessage returns false only when the response or its error_code is
                    // null. Server error codes are handled inside it and still return true.
                    b = ResponseOnMessage(arr);
                    if (!b)
                    {
                        Add2Console(string.Format(@"No message from server."), DEBUG_MODE);
                        Add2Log(string.Format(@"No message from server."), DEBUG_MODE);
                    }
                }
                else
                {
                    Add2Console(string.Format(@"Method GetMessage return false."), DEBUG_MODE);
                    Add2Log(string.Format(@"Method GetMessage return false."), DEBUG_MODE);
                }
            }
            catch (Exception ex) { Add2ErrLog(ex); }
        }

        private void ProcessInsightTachoData()
        {

            // One Insight poll across all readers. Any exception aborts the remaining readers for
            // this round; it is logged, and the next tick polls again.
            try
            {
                // checking that Card Reader is connected
                if (listOfReaders.Count == 0)
                {
                    Add2Console("No Card Reader available.", true);
                    return;
                }

                // process tacho messages for every card readers
                List<UserMessage> messages = new List<UserMessage>();
                ErrorResponse err;
                CardSession objSession;
                // Readers are handled one after another. A reader is polled only when it holds a
                // card and has a CardSession, which means RegisterCardToInsight succeeded since
                // its last card or device change.
                foreach (SCardmgr reader in listOfReaders)
                {
                    Add2Console(string.Format("--------------Start-processing-of-{0}--------------", reader.ID), WRITING_DEBUG);
                    Add2Log(string.Format("--------------Start-processing-of-{0}--------------", reader.ID), WRITING_DEBUG);

                    if (reader.HasCard && dictCardSession.ContainsKey(reader.ID))
                    {
                        objSession = dictCardSession[reader.ID];

                        Add2Console(string.Format("Reader {0} sending request to {1}/device/devices/outbound/listen/{2}.", reader.ID, WS.URL_INSIGHT, objSession.id), WRITING_DEBUG);
                        Add2Log(string.Format("Reader {0} sending request to {1}/device/devices/outbound/listen/{2}.", reader.ID, WS.URL_INSIGHT, objSession.id), WRITING_DEBUG);
                        // The same messages list, declared before the loop, is passed by ref for
                        // every reader. InsightApi.GetMessage decides what it contains when the
                        // call returns.
                        err = InsightApi.GetMessage(objSession.id, _currentSettings.DefaultOrganisation, ref messages);
                        if (err == null)
                        {
                            Add2Console(string.Format("{0} tacho messages received for reader {1}.", messages.Count, reader.ID), true);
                            Add2Log(string.Format("{0} tacho messages received for reader {1}.", messages.Count, reader.ID), true);
                            foreach (UserMessage msg in messages)
                            {
                                ProcessUserMessage(objSession, reader, msg);
                            }
                        }
                        else if (err.StatusCode == 401 || err.StatusCode == 403)
                        {
                            Add2Console(
                                string.Format(@"Session has expired.{0}Trying to restore session ...", Environment.NewLine),
                                DEBUG_MODE);
                            Add2Log(
                                string.Format(@"Session has expired.{0}Trying to restore session ...", Environment.NewLine),
                                DEBUG_MODE);
                            // A 401 or 403 triggers a fresh Insight login with the stored
                            // credentials. It updates Authenticated and SessionResponse the same
                            // way AuthenticationByProvider does. This reader's messages are not
                            // processed this round; the next poll asks for them again.
                            string error = InsightApi.Login(_currentSettings.UserName, _currentSettings.Password);
                            Authenticated = string.IsNullOrEmpty(error);

                            if (Authenticated)
                            {
                                SessionResponse.error_code = "0";
                                SessionResponse.session_id = string.Empty;
                            }
                            else
                            {
                                SessionResponse.error_code = "3";
                                SessionResponse.session_id = error;
                            }
                        }
                        else
                        {
                            Add2Console(string.Format("Retrieving messages for reader {0} failed.\r\n{1} ({2})", reader.ID, err.Message, err.StatusCode), DEBUG_MODE);
                            Add2Log(string.Format("Retrieving messages for reader {0} failed.\r\n{1} ({2})", reader.ID, err.Message, err.StatusCode), DEBUG_MODE);
                        }
                    }
                    else
                    {
                        Add2Console(string.Format("Card in reader {0} is not inserted or registered in Insight.", reader.ID), true);
                        Add2Log(string.Format("Card in reader {0} is not inserted or registered in Insight.", reader.ID), true);
                    }
                    Add2Console(string.Format("--------------End-processing-of-{0}--------------", reader.ID), WRITING_DEBUG);
                    Add2Log(string.Format("--------------End-processing-of-{0}--------------", reader.ID), WRITING_DEBUG);
                }
            }
            catch (Exception ex) { Add2ErrLog(ex); }
        }

        private void ProcessUserMessage(CardSession objSession, SCardmgr reader, UserMessage msg)
        {
            // Handles one Insight message for one reader according to msg.ns. A lock opens the
            // card and stores the sender uid in T8 as the owner; unlock and APDU act only for that
            // owner; an ATR request is only logged. A message without device_id is dropped before
            // any of this.
            Add2Console(string.Format("\"{0}\" has been received. (uid:{1}, reader: \"{2}\")", msg.ns, msg.uid, reader.ReaderName), true);
            Add2Log(string.Format("\"{0}\" has been received. (uid:{1}, reader: \"{2}\")", msg.ns, msg.uid, reader.ReaderName), true);
            if (string.IsNullOrEmpty(msg.device_id))
            {
                Add2Console(string.Format(@"Device Id has not been received. APDU processing for reader ""{0}"" is skipped.", reader.ReaderName), true);
                Add2Log(string.Format(@"Device Id has not been received. APDU processing for reader ""{0}"" is skipped.", reader.ReaderName), true);
                return;
            }
            ErrorResponse err;
            switch (msg.ns)
            {
                // ATR requests are acknowledged in the log only; no reply is sent on the Insight
                // path.
                case "tm8.tacho.getatr":
                    Add2Console(string.Format("\"tm8.tacho.getatr\" for card reader \"{0}\" is ignored. (from device: \"{1}\")", reader.ReaderName, msg.uid), true);
                    Add2Log(string.Format("\"tm8.tacho.getatr\" for card reader \"{0}\" is ignored. (from device \"{1}\")", reader.ReaderName, msg.uid), true);
                    break;
                case "tm8.tacho.lock":
                    Add2Console(string.Format("Opening connection to card at reader \"{0}\". (device: \"{1}\")", reader.ReaderName, msg.uid), true);
                    Add2Log(string.Format("Opening connection to card at reader \"{0}\".(device: \"{1}\")", reader.ReaderName, msg.uid), true);
                    // A reader that is already locked refuses a new lock, whoever sends it. If
                    // openCard fails, the reader stays unlocked, and the dashboard is redrawn in
                    // both cases.
                    if (!reader.IsLocked)
                    {
                        if (reader.openCard())
                        {
                            // Lock stores msg.uid in T8. CountDown then starts the timer that
                            // unlocks the reader and closes the card if no APDU arrives within
                            // TimeOut.
                            Lock(listOfReaders.IndexOf(reader), msg.uid);
                            CountDown(listOfReaders.IndexOf(reader));
                        }
                        else
                        {
                            Add2Console(string.Format("Opening connection to card \"{0}\" failed.", objSession.tacho_card_id), true);
                            Add2Log(string.Format("Opening connection to card \"{0}\" failed.", objSession.tacho_card_id), true);
                        }
                        frmDashBoard.ReDraw(listOfReaders);
                    }
                    else
                    {
                        Add2Console(string.Format("Card Reader {0} is already locked.", reader.ReaderName), true);
                        Add2Log(string.Format("Card Reader {0} is already locked.", reader.ReaderName), true);
                    }
                    break;
                case "tm8.tacho.unlock":
                    Add2Console(string.Format("Closing connection to card at reader \"{0}\".", reader.ReaderName), true);
                    Add2Log(string.Format("Closing connection to card at reader \"{0}\".", reader.ReaderName), true);
                    if (reader.IsLocked)
                    {
                        // Only the uid that locked the reader may unlock it. A request from any
                        // other uid is logged and leaves the lock in place.
                        if (reader.T8.Equals(msg.uid))
                        {
                            // The keep-alive timer is stopped before unlocking, so it cannot fire
                            // later and unlock or close the card a second time.
                            StopCountDown(listOfReaders.IndexOf(reader));
                            Unlock(listOfReaders.IndexOf(reader));

                            // Restores the configured polling interval and restarts the one-second
                            // timer, progress bar and counter, so the next poll is a full interval
                            // away.
                            _currentSettings.CheckingInterval = Properties.Settings.Default.CheckingInterval;
                            MyProgressBar.Maximum = _currentSettings.CheckingInterval;
                            Timer.Stop();
                            Timer.Start();
                            MyProgressBar.Value = 0;
                            TimerCounter = 0;

                            frmDashBoard.ReDraw(listOfReaders);

                            #region CLOSE CARD
                            try
                            {

                                // Closing the card sits in its own try block, so a failure is
                                // logged and does not abort the remaining messages in this batch.
                                if (reader.closeCard())
                                {
                                    Add2Console(string.Format(@"Card Reader ""{0}"" has been closed.", reader.ReaderName), DEBUG_MODE);
                                    Add2Log(string.Format(@"Card Reader ""{0}"" has been closed.", reader.ReaderName), true);
                                }
                                else
                                {
                                    Add2Console(string.Format(@"Card Reader ""{0}"" closing failed.", reader.ReaderName), DEBUG_MODE);
                                    Add2Log(string.Format(@"Card Reader ""{0}"" closing failed.", reader.ReaderName), true);
                                }
                            }
                            catch (Exception ex) { Add2ErrLog(ex); }


                            #endregion
                        }
                        else
                        {
                            Add2Console(string.Format("Request from wrong T8 (card reader: \"{0}\", T8: {1}, uid: {2}).", reader.ReaderName, reader.T8, msg.uid), true);
                            Add2Log(string.Format("Request from wrong T8 (card reader: \"{0}\", T8: {1}, uid: {2}).", reader.ReaderName, reader.T8, msg.uid), true);
                        }
                    }
                    else
                    {
                        Add2Console(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                        Add2Log(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                    }
                    break;
                case "tm8.tacho.apdu":
                    if (reader.IsLocked)
                    {
                        if (reader.T8.Equals(msg.uid))
                        {
                            // Each APDU from the owner restarts the keep-alive timer. An active
                            // session therefore stays locked until TimeOut passes without any
                            // APDU.
                            CountDown(listOfReaders.IndexOf(reader));
                            // receive request for encrypting and sending answer
                            UserMessagePayload content = new JavaScriptSerializer().Deserialize<UserMessagePayload>(msg.payload);
                            Add2Console(string.Format("APDU \"{0}\" for reader \"{1}\" from device \"{2}\"", content.msg, reader.ReaderName, msg.uid), true);
                            Add2Log(string.Format("APDU \"{0}\" for reader: \"{1}\"from device \"{2}\"", content.msg, reader.ReaderName, msg.uid), true);

                            if (content.msg.Length > 0)
                            {
                                // Example: "00a4" becomes { 0x00, 0xA4 }. The 300-byte buffer is
                                // the most TCardReader_Read can fill, and iBuffTotalLen receives
                                // the number of bytes it actually wrote.
                                byte[] bRequest = StringToByteArray(content.msg);
                                byte[] bAnswer = new byte[300];
                                int iBuffTotalLen = 0;
                                Add2Console(string.Format("Initializing byte array \"Answer\" for reader \"{0}\"\r\n\"Answer\" length: {1}\r\n\"Answer\" content: {2}",
                                                            reader.ReaderName,
                                                            bAnswer.Length,
                                                            string.Join("", bAnswer)), WRITING_DEBUG);
                                Add2Log(string.Format("Initializing byte array \"Answer\" for reader \"{0}\"\r\n\"Answer\" length: {1}\r\n\"Answer\" content: {2}",
                                                            reader.ReaderName,
                                                            bAnswer.Length,
                                                            string.Join("", bAnswer)), WRITING_DEBUG);
                                Add2Console(string.Format("CALL TCardReader_Read(\"{0}\", \"{1}\") (device: \"{1}\")", reader.ReaderName, msg.uid), WRITING_DEBUG);
                                Add2Log(string.Format("CALL TCardReader_Read(\"{0}\", \"{1}\") (device: \"{1}\")", reader.ReaderName, msg.uid), WRITING_DEBUG);
                                int iRetVal = MarkSmith.TCardReader_Read(reader,
                                                                          bRequest,
                                                                          bRequest.Length,
                                                                          ref bAnswer,
                                                                          ref iBuffTotalLen);
                                // Trims the buffer to the reported length. Example: a two-byte
                                // answer gives a two-byte array, whose hex string has four
                                // characters.
                                Array.Resize(ref bAnswer, iBuffTotalLen);
                                Add2Console(string.Format("TCardReader_Read result: {0} (device: \"{1}\", reader: \"{2}\")\r\n\"Answer\" length: {3}\r\n\"Answer\" content: {4}",
                                                            iRetVal,
                                                            msg.uid,
                                                            reader.ReaderName,
                                                            iBuffTotalLen,
                                                            string.Join("", bAnswer)), WRITING_DEBUG);
                                Add2Log(string.Format("TCardReader_Read result: {0} (device: \"{1}\", reader: \"{2}\")\r\n\"Answer\" length: {3}\r\n\"Answer\" content: {4}",
                                                      iRetVal,
                                                      msg.uid,
                                                      reader.ReaderName,
                                                      iBuffTotalLen,
                                                      string.Join("", bAnswer)), WRITING_DEBUG);

                                string response = string.Empty;
                                // Result 0 sends the card's answer as hex, -1 sends a fixed
                                // two-byte reply, and any other result sends an empty response.
                                if (iRetVal == 0)
                                {
                                    response = ByteArrayToString(bAnswer);
                                }
                                else if (iRetVal == -1)
                                {
                                    response = ByteArrayToString(new byte[] { 111, 0 });
                                }

                                // The incoming message object is reused as the reply, so its uid,
                                // ns and other fields go back unchanged. Only the payload is
                                // replaced, with the JSON of the response and the session id
                                // escaped by JavaScriptStringEncode.
                                msg.payload = System.Web.HttpUtility.JavaScriptStringEncode(new JavaScriptSerializer().Serialize(new UserMessagePayload(response, objSession.id)));
                                err = InsightApi.SendMessage(_currentSettings.DefaultOrganisation, msg);

                                if (err == null)
                                {
                                    Add2Console(string.Format("APDU response \"{0}\" has been sent to device \"{1}\" from reader \"{2}\".", response, msg.uid, reader.ReaderName), true);
                                    Add2Log(string.Format("APDU response \"{0}\" has been sent to device \"{1}\" from reader \"{2}\".", response, msg.uid, reader.ReaderName), true);
                                }
                                else
                                {
                                    Add2Console(string.Format("Sending message failed: \"{0}\" (code: {1}) from reader \"{2}\" to device: \"{3}\"", err.Message, err.StatusCode, reader.ReaderName, msg.uid), true);
                                    Add2Log(string.Format("Sending message failed: \"{0}\" (code: {1}) from reader \"{2}\" to device: \"{3}\"", err.Message, err.StatusCode, reader.ReaderName, msg.uid), true);
                                }
                            }
                            else
                            {
                                Add2Console(string.Format("Empty APDU command has been received for reader \"{0}\" from device: \"{1}\"", reader.ReaderName, msg.uid), true);
                                Add2Log(string.Format("Empty APDU command has been received for reader: \"{0}\" from device: \"{1}\"", reader.ReaderName, msg.uid), true);
                            }
                        }
                        else
                        {
                            Add2Console(string.Format("Request from wrong T8 (card reader: \"{0}\", T8: {1}, uid: {2}).", reader.ReaderName, reader.T8, msg.uid), true);
                            Add2Log(string.Format("Request from wrong T8 (card reader: \"{0}\", T8: {1}, uid: {2}).", reader.ReaderName, reader.T8, msg.uid), true);
                        }
                    }
                    else
                    {
                        Add2Console(string.Format("Card Reader \"{0}\" is not locked.", reader.ReaderName), true);
                        Add2Log(string.Format("Card Reader \"{0}\" is not locked.", reader.ReaderName), true);
                    }
                    break;
                default:
                    // Unknown namespaces are only logged, with the listener, uid and payload, so
                    // they can be traced.
                    Add2Console(string.Format("Undefined namespace ('{0}') has been received. (client_id: '{1}', uid: `{2}`, payload: '{3}')",
                        msg.ns, msg.listener_id, msg.uid, msg.payload), true);
                    Add2Log(string.Format("Undefined namespace ('{0}') has been received. (client_id: '{1}', uid: `{2}`, originator_id: '{3}')",
                        msg.ns, msg.listener_id, msg.uid, msg.payload), true);
                    break;
            }
        }

        private bool ResponseOnMessage(GetUserListenerMessageArrayResponse1 Arr)
        {
            // Returns false only for a missing response or error code. Every error_code value,
            // handled or not, ends with true.
            if (Arr == null || Arr.error_code == null)
            { return false; }

            Add2Console(string.Format(@"-------------------------- ResponseOnMessage (start) --------------------------"), true);
            Add2Log(string.Format(@"-------------------------- ResponseOnMessage (start) --------------------------"), true);

            if (Arr.error_code.Equals("0"))
            {
                Add2Console(string.Format("item array length: {0}.", Arr.item_array.Length), true);
                Add2Log(string.Format("item array length: {0}.", Arr.item_array.Length), true);


                SCardmgr reader;
                uint activeProtocol = SCardmgr.GetActiveProtocol;

                // Items judged equal by UserMessageComparer are removed before processing. ATRs
                // collects the uids that already received an ATR in this call, so each uid is
                // answered at most once per batch.
                UserMessageItem[] distinctList = Arr.item_array.Distinct(new UserMessageComparer()).ToArray();
                List<string> ATRs = new List<string>();
                foreach (UserMessageItem item in distinctList)
                {
                    // Items whose listener_id matches no current reader are skipped.
                    reader = GetReader(listOfReaders, item.listener_id);
                    if (reader == null) { continue; }
                    Add2Console(string.Format("Uid: {0}, listener: {1}, name space: {2}", item.uid, reader.ReaderName, item.ns), true);
                    Add2Log(string.Format("Uid: {0}, listener: {1}, name space: {2}.", item.uid, reader.ReaderName, item.ns), true);

                    #region KEEP_ALIVE
                    if (item.ns.Equals("tm8.tacho.getatr"))
                    {
                        // An ATR is sent only for an unlocked reader that has a card and whose uid
                        // has not been answered yet. The reply carries reader.ATR, and the uid is
                        // recorded only when sending succeeds, so a failed send can be retried
                        // within the same batch.
                        if (reader.IsLocked || ATRs.Contains(item.uid))
                        {
                            if (reader.IsLocked) Add2Console(string.Format("Card Reader {0} is locked.", reader.ReaderName), true);
                            if (reader.IsLocked) Add2Log(string.Format("Card Reader {0} is locked.", reader.ReaderName), true);
                            if (ATRs.Contains(item.uid)) Add2Console(string.Format("ATR has been already sent for uid {0}.", item.uid), true);
                            if (ATRs.Contains(item.uid)) Add2Log(string.Format("ATR has been already sent for uid {0}.", item.uid), true);
                        }
                        else if (!reader.HasCard)
                        {
                            Add2Console(string.Format("Card Reader {0} hasn't card inserted.", reader.ReaderName), true);
                            Add2Log(string.Format("Card Reader {0} hasn't card inserted.", reader.ReaderName), true);
                        }
                        else
                        {
                            if (SendMessage(item.id, item.listener_id, item.listener_type, reader.ATR, "tm8.tacho.atr", item.uid))
                            {
                                ATRs.Add(item.uid);
                                Add2Console(string.Format("Recieve tm8.tacho.getatr. (uid:{0}, msg:{1})", item.uid, reader.ATR), true);
                                Add2Log(string.Format("Recieve tm8.tacho.getatr. (uid:{0}, msg:{1})", item.uid, reader.ATR), true);
                            }
                            else
                            {
                                Add2Console(string.Format("Sending message failed."), true);
                                Add2Log(string.Format("Sending message failed."), true);
                            }
                        }
                    }
                    #endregion

                    #region LOCK
                    // This block of code must to be called always in the same method, where reader is locked!!!
                    else if (item.ns.Equals("tm8.tacho.lock"))
                    {
                        // The "locked" acknowledgement goes out first. Only if that call succeeds
                        // is the card opened and the reader locked to item.uid with its keep-alive
                        // timer. A failed openCard is logged, but the reader is still marked as
                        // locked.
                        if (reader.IsLocked)
                        {
                            Add2Console(string.Format("Card Reader {0} is already locked.", reader.ReaderName), true);
                            Add2Log(string.Format("Card Reader {0} is already locked.", reader.ReaderName), true);
                        }
                        else
                        {

                            if (SendMessage(item.id, item.listener_id, item.listener_type, string.Empty, "tm8.tacho.locked", item.uid))
                            {

                                Add2Console(string.Format("Recieve tm8.tacho.lock. [IMEI:{0}]", item.uid), true);
                                Add2Log(string.Format("Recieve tm8.tacho.lock. [IMEI:{0}]", item.uid), true);
                                bool b = reader.openCard();
                                if (!b)
                                {
                                    Add2Console(string.Format("Connect to card failed."), true);
                                    Add2Log(string.Format("Connect to card failed."), true);
                                }
                                // LockCard and GetReaderIndex both match on item.listener_id, so
                                // they act on the same reader that GetReader found above.
                                LockCard(listOfReaders, item);

                                // CountDown timer method
                                CountDown(GetReaderIndex(listOfReaders, item));

                                frmDashBoard.ReDraw(listOfReaders);
                            }
                            else
                            {
                                Add2Console(string.Format("Sending message failed."), true);
                                Add2Log(string.Format("Sending message failed."), true);
                            }

                            // Whether or not the acknowledgement was sent, polling drops to
                            // CHECK_INTERVAL_AFTER_LOCK seconds and the timer, bar and counter
                            // restart. The following APDU messages are therefore fetched within a
                            // few seconds.
                            _currentSettings.CheckingInterval = CHECK_INTERVAL_AFTER_LOCK;
                            Timer.Stop();
                            Timer.Start();
                            MyProgressBar.Value = 0;
                            MyProgressBar.Maximum = _currentSettings.CheckingInterval;
                            TimerCounter = 0;
                        }
                    }
                    #endregion

                    #region UNLOCK
                    // This block of code must to be called always directly in the location where reader is unlocked!!!
                    else if (item.ns.Equals("tm8.tacho.unlock"))
                    {
                        if (!reader.IsLocked)
                        {
                            Add2Console(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                            Add2Log(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                        }
                        else
                        {
                            // Only the uid recorded by LockCard may unlock. The timer is stopped
                            // before UnlockCard so it cannot fire on an already released reader.
                            if (reader.T8.Equals(item.uid))
                            {
                                StopCountDown(reader);
                                UnlockCard(listOfReaders, item);
                                frmDashBoard.ReDraw(listOfReaders);

                                Add2Console(string.Format("Recieve tm8.tacho.unlock."), true);
                                Add2Log(string.Format("Recieve tm8.tacho.unlock."), true);
                                // Restores the configured interval from the application settings
                                // and restarts the counting, ending the faster polling that the
                                // lock set.
                                _currentSettings.CheckingInterval = Properties.Settings.Default.CheckingInterval;
                                MyProgressBar.Maximum = _currentSettings.CheckingInterval;
                                Timer.Stop();
                                Timer.Start();
                                MyProgressBar.Value = 0;
                                TimerCounter = 0;

                                #region CLOSE CARD
                                try
                                {
                                    // Closing is guarded so that an exception is logged and the
                                    // rest of the batch still runs.
                                    bool b = reader.closeCard();
                                    if (b)
                                    {
                                        Add2Console(string.Format("Card Reader {0} was closed.", reader.ReaderName), DEBUG_MODE);
                                        Add2Log(string.Format("Card Reader {0} was closed.", reader.ReaderName), true);
                                    }
                                    else
                                    {
                                        Add2Console(string.Format("Card Reader {0} was not closed.", reader.ReaderName), DEBUG_MODE);
                                        Add2Log(string.Format("Card Reader {0} was not closed.", reader.ReaderName), true);
                                    }
                                }
                                catch (Exception ex) { Add2ErrLog(ex); }
                                #endregion
                            }
                            else
                            {
                                Add2Console(string.Format("Request from wrong T8."), true);
                                Add2Log(string.Format("Request from wrong T8."), true);
                            }
                        }
                    }
                    #endregion

                    #region APDU
                    else if (item.ns.Equals("tm8.tacho.apdu"))
                    {
                        byte[] basA;
                        byte[] basB;

                        // APDUs are accepted only on a locked reader and only from the uid that
                        // locked it.
                        if (!reader.IsLocked)
                        {
                            Add2Console(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                            Add2Log(string.Format("Card Reader {0} is not locked.", reader.ReaderName), true);
                        }
                        else
                        {
                            if (reader.T8.Equals(item.uid))
                            {
                                // Restarting the countdown on every APDU keeps the lock alive for
                                // as long as the device keeps sending.
                                CountDown(GetReaderIndex(listOfReaders, item));

                                Add2Console(string.Format("Recieve tm8.tacho.apdu. For Card Reader: {0}", reader.ReaderName), true);
                                Add2Console(string.Format("APDU from server: {0}", item.msg), true);

                                Add2Log(string.Format("Recieve tm8.tacho.apdu. For Card Reader: {0}", reader.ReaderName), true);
                                Add2Log(string.Format("APDU from server: {0}", item.msg), true);

                                // basA holds the hex APDU converted to bytes, and basB is the
                                // 300-byte answer buffer that is trimmed after the call.
                                basA = StringToByteArray(item.msg);
                                basB = new byte[300];
                                int buffTotalLen = 0;

                                Add2Console("CALL TCardReader_Read", WRITING_DEBUG);
                                Add2Log("CALL TCardReader_Read", WRITING_DEBUG);

                                int result = MarkSmith.TCardReader_Read(reader, basA, basA.Length, ref basB, ref buffTotalLen);

                                // resize array to contain read data
                                Array.Resize(ref basB, buffTotalLen);

                                Add2Console(string.Concat("RESULT: ", result), WRITING_DEBUG);
                                Add2Console("RESPONSE: " + string.Join("", basB), WRITING_DEBUG);
                                Add2Console("METHOD TCardReader_Read finished.", WRITING_DEBUG);

                                Add2Log(string.Concat("RESULT: ", result), WRITING_DEBUG);
                                Add2Log("RESPONSE: " + string.Join("", basB), WRITING_DEBUG);
                                Add2Log("METHOD TCardReader_Read finished.", WRITING_DEBUG);

                                string response = string.Empty;
                                // Same mapping as on the Insight path: 0 sends the hex answer, -1
                                // sends a fixed two-byte reply, and any other result sends an
                                // empty string.
                                if (result == 0)
                                {
                                    response = ByteArrayToString(basB);
                                }
                                else if (result == -1)
                                {
                                    response = ByteArrayToString(new byte[] { 111, 0 });
                                }

                                // The reply goes back under the APDU namespace with the sender's
                                // uid so the device can pair it with its request.
                                if (SendMessage(item.id, item.listener_id, item.listener_type, response, "tm8.tacho.apdu", item.uid))
                                {
                                    Add2Console(string.Format("Send back: {0}.", response), true);
                                    Add2Log(string.Format("Send back: {0}.", response), true);
                                }
                                else
                                {
                                    Add2Console(string.Format("Sending message failed."), true);
                                    Add2Log(string.Format("Sending message failed."), true);
                                }
                            }
                            else
                            {
                                Add2Console(string.Format("Request from wrong T8."), true);
                                Add2Log(string.Format("Request from wrong T8."), true);
                            }
                        }
                    }
                    #endregion

                    #region OTHER
                    else
                    {
                        Add2Console(string.Format("Undefined namespace ('{0}') has been received. (id: '{1}', listener id: `{2}`, listener type: '{3}', message: '{4}', uid: `{5}`)",
                            item.ns, item.id, item.listener_id, item.listener_type, item.msg, item.uid), true);
                        Add2Log(string.Format("Undefined namespace ('{0}') has been received. (id: '{1}', listener id: `{2}`, listener type: '{3}', message: '{4}', uid: `{5}`)",
                            item.ns, item.id, item.listener_id, item.listener_type, item.msg, item.uid), true);
                    }
                    #endregion
                }
                Add2Console("Method ResponseOnMessage end successfully.", WRITING_DEBUG);
                Add2Log("Method ResponseOnMessage end successfully.", WRITING_DEBUG);
            }
            else if (Arr.error_code.Equals("1"))
            {
                // Error code "1" means the session is invalid or expired, so a new login is
                // attempted. The current batch is not retried; the next poll uses the new session.
                Add2Console(string.Format("The session id is invalid or has expired."), true);
                Add2Console(string.Format("Trying to obtain new session id."), true);
                Add2Log(string.Format("The session id is invalid or has expired."), true);
                Add2Log(string.Format("Trying to obtain new session id."), true);
                Authenticated = AuthenticationByProvider(_currentSettings.SessionProvider);
                if (Authenticated)
                {
                    Add2Console(string.Format("Re-login to endpoint was successfull."), true);
                    Add2Log(string.Format("Re-login to endpoint was successfull."), true);
                }
                else
                {
                    Add2Console(string.Format("Re-login to endpoint failed."), true);
                    Add2Log(string.Format("Re-login to endpoint failed."), true);
                }
            }
            else if (Arr.error_code.Equals("3"))
            {
                // Error code "3" is reported as a permission problem and nothing else is done.
                Add2Console(string.Format("This account has not permission to call the method"), true);
                Add2Log(string.Format("This account has not permission to call the method"), true);
            }
            else
            {
                Add2Console(string.Format("error code: {0}.", Arr.error_code), true);
                Add2Log(string.Format("error code: {0}.", Arr.error_code), true);
            }

            Add2Console(string.Format(@"-------------------------- ResponseOnMessage (end) --------------------------"), true);
            Add2Log(string.Format(@"-------------------------- ResponseOnMessage (end) --------------------------"), true);
            return true;
        }

        private SCardmgr GetReader(List<SCardmgr> list, string listenerId)
        {
            // Linear search by reader ID. It returns the first match, or null when no reader has
            // that ID.
            foreach (SCardmgr r in list)
            {
                if (listenerId.Equals(r.ID))
                {
                    return r;
                }
            }
            return null;
        }

        private int GetReaderIndex(List<SCardmgr> list, UserMessageItem message)
        {
            // Returns the position of the first reader whose ID equals the message's listener_id.
            // When none matches it returns 0, the first reader's index.
            int idx = 0;

            foreach (SCardmgr r in list)
            {
                if (message.listener_id.Equals(r.ID))
                {
                    return idx;
                }
                idx++;
            }
            return 0; // by default
        }

        private void LockCard(List<SCardmgr> list, UserMessageItem message)
        {
            // Marks the first reader whose ID equals the message's listener_id as locked, with the
            // message uid as owner in T8.
            foreach (SCardmgr reader in list)
            {
                if (message.listener_id.Equals(reader.ID))
                {
                    reader.IsLocked = true;
                    reader.T8 = message.uid;
                    Add2Console(string.Format("[{0}] IsLocked = TRUE", reader.ReaderName), DEBUG_MODE);
                    Add2Log(string.Format("[{0}] IsLocked = TRUE", reader.ReaderName), DEBUG_MODE);
                    return;
                }
            }
        }

        private void Lock(int index, string uid)
        {
            // A negative index, as List.IndexOf returns for a missing reader, is ignored.
            if (index >= 0)
            {
                listOfReaders[index].IsLocked = true;
                listOfReaders[index].T8 = uid;
                Add2Console(string.Format(@"""{0}"" has been locked", listOfReaders[index].ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"""{0}"" has been locked", listOfReaders[index].ReaderName), DEBUG_MODE);
            }
        }

        private void UnlockCard(List<SCardmgr> list, UserMessageItem message)
        {
            // Unlocks the first reader whose ID equals the message's listener_id; other readers
            // are left as they are.
            foreach (SCardmgr reader in list)
            {
                if (message.listener_id.Equals(reader.ID))
                {
                    Unlock(reader);
                    return;
                }
            }
        }

        private void Unlock(SCardmgr reader)
        {
            // T8 set to "0" marks a reader with no owner. The owner checks compare T8 with the
            // sender's uid.
            reader.IsLocked = false;
            reader.T8 = "0";
            Add2Console(string.Format("[{0}] IsLocked = FALSE", reader.ReaderName), DEBUG_MODE);
            Add2Log(string.Format("[{0}] IsLocked = FALSE", reader.ReaderName), DEBUG_MODE);
        }

        private void Unlock(int index)
        {
            // Same as the reader overload, but by position; a negative index is ignored.
            if (index >= 0)
            {
                listOfReaders[index].IsLocked = false;
                listOfReaders[index].T8 = "0";
                Add2Console(string.Format(@"""{0}"" has been unlocked", listOfReaders[index].ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"""{0}"" has been unlocked", listOfReaders[index].ReaderName), DEBUG_MODE);
            }
        }

        #region WEB_SERVICES
        /// <summary>
        /// SOAP method GetUserListenerMessageArray1.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool GetMessage(ref GetUserListenerMessageArrayResponse1 response)
        {
            // SWIFT calls need a session_id. Without one, nothing is sent and false is returned,
            // and ProcessSwiftTachoData logs that GetMessage returned false.
            if (SessionResponse == null || string.IsNullOrEmpty(SessionResponse.session_id))
            {
                Add2Console("Cannot connect to server (Wrong SOAP endpoint URL - Session).", true);
                Add2Log("Cannot connect to server (Wrong SOAP endpoint URL - Session).", true);
                return false;
            }
            Add2Console("CALL wsGetUserListenerMessageArray1...", WRITING_DEBUG);
            Add2Log("CALL wsGetUserListenerMessageArray1...", WRITING_DEBUG);

            // The SOAP client is disposed when the using block ends, including on the early return
            // from the catch block.
            using (lanlavia.Message.tm8Message1 service = new lanlavia.Message.tm8Message1())
            {


                GetUserListenerMessageArrayRequest1 req = new GetUserListenerMessageArrayRequest1();
                req.session_id = SessionResponse.session_id;
                // Asks only for messages addressed to tachocard listeners.
                req.listener_type = "tachocard";
                List<UserResourceItem> item = new List<UserResourceItem>();
                Add2Console("Creating message request", WRITING_DEBUG);
                Add2Log("Creating message request", WRITING_DEBUG);
                req.id_offset = "";
                req.auto_delete = "1"; // delete message on server after read
                // Only readers holding a card are listed, so no messages are requested for empty
                // readers. With no cards at all, the ID array is empty.
                foreach (SCardmgr reader in listOfReaders)
                {
                    if (reader.HasCard)
                    {
                        UserResourceItem ii = new UserResourceItem();
                        ii.id = reader.ID;
                        item.Add(ii);
                        Add2Console(
                            string.Format(@"Request details: [session id: {0}; listener type: {1}; id offset: '{2}'; auto delete: {3}; reader id: {4}]",
                                req.session_id,
                                req.listener_type,
                                req.id_offset,
                                req.auto_delete,
                                reader.ID), WRITING_DEBUG);
                        Add2Log(
                            string.Format(@"Request details: [session id: {0}; listener type: {1}; id offset: '{2}'; auto delete: {3}; reader id: {4}]",
                                req.session_id,
                                req.listener_type,
                                req.id_offset,
                                req.auto_delete,
                                reader.ID), WRITING_DEBUG);
                    }
                }
                req.listener_id_array = item.ToArray();

                try
                {
                    // The endpoint URL is taken from WS.URL_MESSAGE on every call.
                    service.Url = WS.URL_MESSAGE;
                    Add2Console(string.Format("Sending message request to {0}", WS.URL_MESSAGE), WRITING_DEBUG);
                    Add2Log(string.Format("Sending message request to {0}", WS.URL_MESSAGE), WRITING_DEBUG);
                    response = service.wsGetUserListenerMessageArray1(req);
                }
                catch (Exception ex)
                {
                    // A failed call is logged and returns false, leaving response as the caller
                    // passed it.
                    Add2ErrLog(ex);
                    Add2Console(string.Format("ERROR: {0}", ex.Message), true);
                    Add2Log(string.Format("ERROR: {0}", ex.Message), true);
                    return false;
                }

                Add2Console("ERROR_CODE: " + response.error_code, WRITING_DEBUG);
                Add2Console("METHOD wsGetUserListenerMessageArray1 FINISHED.", WRITING_DEBUG);
                Add2Log("ERROR_CODE: " + response.error_code, WRITING_DEBUG);
                Add2Log("METHOD wsGetUserListenerMessageArray1 FINISHED.", WRITING_DEBUG);

                // Returns true whenever the call itself completed, even when error_code reports an
                // error. ResponseOnMessage interprets the code.
                return true;
            }
        }
        /// <summary>
        /// SOAP method wsSendMessage1.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="listener_id"></param>
        /// <param name="listener_type"></param>
        /// <param name="msg"></param>
        /// <param name="ns"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        private bool SendMessage(string id, string listener_id, string listener_type, string msg, string ns, string uid)
        {
            Add2Console("CALL wsSendMessage1...", WRITING_DEBUG);
            Add2Log("CALL wsSendMessage1...", WRITING_DEBUG);
            // Builds the SOAP send request with is_hex_encoded set to "1". Callers pass
            // reader.ATR, the hex output of ByteArrayToString, or an empty string as msg.
            bool b = false;
            SendMessageRequest1 req = new SendMessageRequest1();
            req.is_hex_encoded = "1";
            req.listener_id = listener_id;
            req.listener_type = listener_type;
            req.message = msg;
            req.ns = ns;
            req.session_id = SessionResponse.session_id;
            req.uid = uid;

            using (lanlavia.Message.tm8Message1 service = new lanlavia.Message.tm8Message1())
            {

                try
                {
                    service.Url = WS.URL_MESSAGE;
                    Add2Console(string.Format("Send Message1 request to {0}", service.Url), WRITING_DEBUG);
                    Add2Log(string.Format("Send Message1 request to {0}", service.Url), WRITING_DEBUG);
                    Add2Console(string.Format(@"Request details: [request id: {0}; session id: {1}; message: {2}; name space {3} ]", req.uid, req.session_id, req.message, req.ns), WRITING_DEBUG);
                    Add2Log(string.Format(@"Request details: [request id: {0}; session id: {1}; message: {2}; name space {3}]", req.uid, req.session_id, req.message, req.ns), WRITING_DEBUG);
                    // The send counts as successful when the call does not throw; nothing in the
                    // server's reply is examined.
                    service.wsSendMessage1(req);
                    b = true;
                }
                catch (Exception ex)
                {
                    Add2ErrLog(ex);
                    b = false;
                }
            }

            Add2Console("METHOD wsSendMessage1 finished.", WRITING_DEBUG);
            Add2Log("METHOD wsSendMessage1 finished.", WRITING_DEBUG);
            return b;
        }

        // PRIVATE METHODS

        /// <summary>
        /// Login the user to the SWIFTCARD Server
        /// </summary>
        /// <param name="usr">Username (required)</param>
        /// <param name="psw">Password (required)</param>
        /// <returns>bool</returns>
        public static bool Login(string usr, string psw, ref LoginResponse1 response)
        {
            // This local has the same name as the static _SessionUrl field, so the field is not
            // changed here.
            string _SessionUrl = string.Empty;

            // An empty username or password fails immediately, without any network call.
            if (string.IsNullOrEmpty(usr) || string.IsNullOrEmpty(psw))
            {
                // Missing the most mundane stuff, no need to check on the Server
                // just exit the Function
                return false;
            }
            
            LoginRequest1 req;
            // The new client is stored in the static _SessionService, which Logout uses later.
            using (_SessionService = new tm8Session1())
            {


                req = new LoginRequest1();
                req.username = usr;
                req.password = psw;
                response = new LoginResponse1();




                try
                {
                    _SessionService.Url = WS.URL_LOGIN;
                    // The login call gives up after 5000 ms and follows HTTP redirects.
                    _SessionService.Timeout = 5000;  // 5 seconds
                    _SessionService.AllowAutoRedirect = true;

                    response = _SessionService.wsLogin1(req);
                }
                catch (Exception ex)
                {

                    // A failed call is logged and returns false. The response is then the empty
                    // LoginResponse1 created above.
                    Log.writeError(ex); // the service failed, log the error.
                                        // the user already knows the result from the app end
                    return false;
                }
            }

            // Success needs a non-null response, a non-empty session_id and error_code "0".
            if (response != null && !string.IsNullOrEmpty(response.session_id) && response.error_code.Equals("0"))
                return true;
            else
                return false;

        }

        /// <summary>
        /// Logs out the current user from the SWIFTCARD server.
        /// </summary>
        /// <returns>bool</returns>
        public static bool Logout()
        {
            // A missing session counts as already logged out, so true is returned without any
            // server call.
            bool _ret = false;

            if (SessionResponse == null)
                return true;           // No session, so we don't have to check anything, return true
                                       // as the result.

            LogoutRequest1 req = new LogoutRequest1();

            req.session_id = SessionResponse.session_id;

            if (SessionResponse.session_id == null)
                return true;            // No session, so we don't have to check anything, return true
                                        // as the result.

            try
            {
                // Logout reuses the client stored by the last Login, with a 2000 ms timeout. Any
                // exception is logged and returns false.
                _SessionService.Timeout = 2000;
                _SessionService.wsLogout1(req);
                _ret = true;
            }
            catch (Exception ex)
            {
                Log.writeError(ex); // the logout failed, log the error.
                                    // the user already knows the result from the app end
                _ret = false;
            }

            return _ret;
        }

        #endregion
        #region LOGGING
        /// <summary>
        /// Writing to console.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="IsDebug">toConsole</param>
        public void Add2Console(string line, bool IsDebug)
        {
            // Lines whose gate flag is false are dropped.
            if (!IsDebug)
            {
                return;
            }
            else
            {
                // Print is queued on the window's dispatcher at Background priority, so timer, WMI
                // and PC/SC threads can call this method. Lines appear after the UI work already
                // in progress.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new SetTextDeleg2(Print), line);
            }
        }
        private void Print(string text)
        {
            // The console is capped at 20000 characters: once reached, it is cleared and restarted
            // with a notice line, so the text box never grows without limit.
            if (tbxConsole.Text.Length >= 20000)
            {
                tbxConsole.Clear();
                tbxConsole.Text = string.Format(@"Console was automatically cleaned.{0}", System.Environment.NewLine);
            }
            string dateTime = DateTime.Now.ToString("H:mm:ss");
            // The old text is selected and painted with the gray selection brush before the new
            // line is appended.
            lengthBefore = tbxConsole.Text.Length;

            tbxConsole.Select(0, lengthBefore);
            tbxConsole.SelectionBrush = ColorGray;
            tbxConsole.AppendText(string.Format(@"[{0}] {1}{2}", dateTime, text, System.Environment.NewLine));
            // Selects from the old end over the message plus 12 more characters, covering the
            // bracketed time-stamp prefix, and paints it with the light-blue brush.
            tbxConsole.Select(lengthBefore, text.Length + 12);
            tbxConsole.SelectionBrush = ColorLightBlue;
            tbxConsole.ScrollToEnd();
        }
        public void Add2Log(string line, bool IsWrite)
        {
            // Lines whose gate flag is false are not written. A write failure shows the exception
            // in MessageBoxForm, asking whether to close the application.
            if (IsWrite)
            {
                try
                {
                    Log.writeInfo(line);
                }
                catch (Exception ex)
                {
                    MessageBoxForm.Show2(ex.ToString() + "\n\nDo you want to close application?", this);
                }
            }
        }
        public void Add2ErrLog(Exception exception)
        {
            try
            {
                // Errors are always written, with no gate flag. A failure to write is reported
                // through MessageBoxForm the same way as in Add2Log.
                BrateVan.WebServicesBase.Log.writeError(exception);
            }
            catch (Exception ex) { MessageBoxForm.Show2(ex.ToString() + "\n\nDo you want to close application?", this); }
        }

        /// <summary>
        /// Delegate type used to queue Print through Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void SetTextDeleg2(string text);

        /// <summary>
        /// Clean TextBox Console.
        /// </summary>
        private void CleanConsole()
        {
            // Empties the console; called from the Clean button.
            tbxConsole.Text = string.Empty;
        }
        #endregion

        #region CONFIG_FILE
        /// <summary>
        /// Create input strings.
        /// </summary>
        /// <param name="hex">5</param>
        /// <returns>{ 5, 0, ..., 0}</returns>
        public static byte[] StringToByteArray(String hex)
        {
            // Each pair of hex characters becomes one byte, in either letter case. Example: "0a42"
            // gives { 10, 66 }. An odd-length string makes the last Substring run past the end and
            // throw, and non-hex characters make Convert.ToByte throw.
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Create array of bytes.
        /// </summary>
        /// <param name="ba">{ 5, 0 , ...,  0 }</param>
        /// <returns>5</returns>
        public static string ByteArrayToString(byte[] ba)
        {
            // The reverse of StringToByteArray: each byte becomes two lowercase hex digits.
            // Example: { 10, 66 } gives "0a42". A null array gives an empty string.
            if (ba == null)
            {
                return string.Empty;
            }
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        ///  Read settings (username, password...) from *.config file.
        /// </summary>
        private void LoadUserSettings()
        {

            // Refreshes the in-memory values from the stored user settings before placeholder
            // defaults are filled in for empty entries.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
            Properties.Settings.Default.Upgrade();
            Properties.Settings.Default.Reload();

            if (string.IsNullOrEmpty(Properties.Settings.Default.UserName))
            {
                Properties.Settings.Default.UserName = "username";
            }
            if (string.IsNullOrEmpty(Properties.Settings.Default.PassWord))
            {
                Properties.Settings.Default.PassWord = "password";
            }
            // AuthProvider 0 selects SWIFT and 1 selects INSIGHT; any other value leaves the
            // provider unchanged.
            switch (Properties.Settings.Default.AuthProvider)
            {
                case 0:
                    _currentSettings.SessionProvider = AuthenticationProvider.SWIFT;
                    break;
                case 1:
                    _currentSettings.SessionProvider = AuthenticationProvider.INSIGHT;
                    break;
            }
            // An empty debug folder defaults to C:\temp, or to the system temp path if that folder
            // does not exist.
            if (string.IsNullOrEmpty(Properties.Settings.Default.DebugFolder))
            {
                Properties.Settings.Default.DebugFolder = @"C:\temp";
                if (!System.IO.Directory.Exists(Properties.Settings.Default.DebugFolder))
                {
                    Properties.Settings.Default.DebugFolder = System.IO.Path.GetTempPath();
                }
            }
            if (string.IsNullOrEmpty(Properties.Settings.Default.TachoDayRange))
            {
                Properties.Settings.Default.TachoDayRange = "1";
            }
            if (string.IsNullOrEmpty(Properties.Settings.Default.TachoAutomaticDownloader))
            {
                Properties.Settings.Default.TachoAutomaticDownloader = "2:0";
            }

            _currentSettings.UserName = Properties.Settings.Default.UserName;
            _currentSettings.Password = Properties.Settings.Default.PassWord;
            _currentSettings.CheckingInterval = Properties.Settings.Default.CheckingInterval;
            // The stored Timeout is read as minutes. Example: 3 gives a TimeSpan whose 180000 ms
            // becomes the keep-alive interval in CountDown.
            _currentSettings.TimeOut = new TimeSpan(0, Properties.Settings.Default.Timeout, 0);
            _currentSettings.DebugFolderPath = Properties.Settings.Default.DebugFolder;


            // If the setting holds a path to an InfoLog- file rather than a folder, that file's
            // directory is used. Example: "C:\temp\InfoLog-x.txt" becomes "C:\temp".
            if (_currentSettings.DebugFolderPath.Contains(@"InfoLog-")) { _currentSettings.DebugFolderPath = Path.GetDirectoryName(Properties.Settings.Default.DebugFolder); }

            // One log file per day, named InfoLog- followed by the yyyy-MM-dd stamp, inside the
            // debug folder.
            _currentSettings.DebugFilePath = Path.Combine(_currentSettings.DebugFolderPath, string.Format(@"InfoLog-{0}.txt", DateTime.Now.ToString("yyyy-MM-dd")));
            _currentSettings.TachoStoragePath = Properties.Settings.Default.TachoStorage;
            _currentSettings.TachoDayRange = Properties.Settings.Default.TachoDayRange;

            string TachoAutomaticDownloader = Properties.Settings.Default.TachoAutomaticDownloader;
            // "H:M" is split into hours and minutes. Example: "2:0" gives TachoHours 2 and
            // TachoMinutes 0. A value without a colon throws at words[1], and a non-numeric part
            // throws in Convert.ToInt16.
            string[] words = TachoAutomaticDownloader.Split(':');
            _currentSettings.TachoHours = Convert.ToInt16(words[0]);
            _currentSettings.TachoMinutes = Convert.ToInt16(words[1]);
        }
        #endregion

        #region ApplicationClose

        /// <summary>
        /// LogOut and close application.
        /// </summary>
        public void ExitApp()
        {
            Add2Console("Closing Application...", true);
            bool b = false;
            string err = string.Empty;

            // The logout matching the current provider runs. For INSIGHT, success means
            // InsightApi.Logout returned an empty string. The application shuts down whether or
            // not logout succeeded.
            switch (_currentSettings.SessionProvider)
            {
                case AuthenticationProvider.INSIGHT:
                    b = InsightApi.Logout() == string.Empty;
                    break;
                case AuthenticationProvider.SWIFT:
                    b = Logout();
                    break;
            }

            Add2Console("Call LOGOUT", DEBUG_MODE);

            if (b)
            {
                Add2Console("Logout succesfull.", true);
                Add2Log("App closed. Logout succesfull.", WRITING_DEBUG);
            }
            else
            {
                Add2Console("Logout failed.", true);
                Add2Log("App closed. Logout failed.", WRITING_DEBUG);
            }

            Application.Current.Shutdown();
        }
        #endregion

        public void SetProgressBarMaximum(int value)
        {
            try
            {
                // Public setters for the progress bar. Any exception raised while setting the
                // value is logged instead of propagating to the caller.
                this.MyProgressBar.Maximum = value;
            }
            catch (Exception ex) { Add2ErrLog(ex); }
        }

        public void SetProgressBarValue(int value)
        {
            try
            {
                this.MyProgressBar.Value = value;
            }
            catch (Exception ex) { Add2ErrLog(ex); }
        }

        /// <summary>
        /// Delegate types for dispatcher calls. RedrawDashBoard carries a reader list, and
        /// DelegateForDashboard is used by the device events and keep-alive handlers.
        /// </summary>
        private delegate void SetProgressBarMaximumDeleg(int value);
        private delegate void SetProgressBarValueDeleg(int value);

        private delegate void SetTextDeleg(string text, bool b, bool isdebug);

        private delegate void RedrawDashBoard(List<SCardmgr> list);
        private delegate void DelegateForDashboard();

        /// <summary>
        /// Redraws the dashboard with the list given at queue time. The overload without arguments
        /// reads listOfReaders when it actually runs, so it picks up a list rebuilt by a device
        /// event.
        /// </summary>
        private void RedrawDashboard(List<SCardmgr> list)
        {
            frmDashBoard.ReDraw(list);
        }
        private void RedrawDashboard()
        {
            frmDashBoard.ReDraw(listOfReaders);
        }

        #region EVENT HANDLERS
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Looks up each reader's ATR text, or "No card in reader." when the reader has no card
            // handle.
            string ATR;
            foreach (SCardmgr reader in listOfReaders)
            {
                if (reader.CardHandle == 0)
                {
                    ATR = "No card in reader.";
                }
                else
                {
                    ATR = reader.ATR;
                }
            }
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always cancelled, so the window never closes directly; the confirmation
            // question is shown through MessageBoxForm instead.
            MessageBoxForm.Show("Quit Lanlavia Tacho Card Reader?", this);
            e.Cancel = true;
        }
        private void DebugMode_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void chbxWriteDebug_Checked(object sender, RoutedEventArgs e)
        {
            // Enables the debug-level log lines that take WRITING_DEBUG as their gate, and shows
            // the green "Logging ON" label.
            chbxWriteDebug.Content = "Logging ON";
            chbxWriteDebug.Foreground = ColorGreen;
            WRITING_DEBUG = true;
        }

        private void chbxWriteDebug_Unchecked(object sender, RoutedEventArgs e)
        {
            // Disables the debug-level log lines; lines logged with a literal true are still
            // written.
            chbxWriteDebug.Content = "Logging OFF";
            chbxWriteDebug.Foreground = ColorRed;
            WRITING_DEBUG = false;
        }

        private void btnClean_Click(object sender, EventArgs e)
        {
            CleanConsole();
        }

        private void DashBoard_Click(object sender, RoutedEventArgs e)
        {
            // Redraws with the current reader states before showing the dashboard, in case it was
            // hidden while states changed.
            frmDashBoard.ReDraw(listOfReaders);
            this.frmDashBoard.Show();
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The poll timer is stopped while the modal settings dialog is open, so no poll runs
            // against half-edited settings. It restarts after the settings are reloaded.
            Timer.Stop();
            frmSettings = new SettingsForm(this);
            frmSettings.ShowDialog();
            _currentSettings = WS.LoadUserSettings();
            Timer.Start();

            if (SessionResponse == null)
                SessionResponse = new LoginResponse1();

            // Logs in again with the saved settings and, for INSIGHT, registers every reader that
            // holds a card again, so the sessions match the new credentials and default
            // organisation.
            Authenticated = AuthenticationByProvider(_currentSettings.SessionProvider);
            if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                foreach (SCardmgr reader in listOfReaders)
                {
                    if (reader.HasCard)
                        RegisterCardToInsight(reader);
                }
            }
        }
        public void DeviceInserted_Event(object sender, EventArrivedEventArgs e)
        {
            // Runs on a WMI thread when a matching device appears. Caption is the device's display
            // name from the event's TargetInstance.
            ManagementBaseObject device = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            Add2Console(string.Format("{0} has been added", device.Properties["Caption"].Value), true);
            Add2Log(string.Format("{0} has been added", device.Properties["Caption"].Value), true);
            // SCardmgr is initialised again and the reader list replaced, so it reflects the new
            // set of readers.
            SCardmgr.initialize();
            listOfReaders = SCardmgr.getReadersList();
            // The old monitor is cancelled before a new one is created on the new list, so card
            // events come from one monitor only.
            if (PCSC_Monitor != null) PCSC_Monitor.Cancel();
            PCSC_Monitor = CreateMonitoring(listOfReaders);
            // All card sessions are dropped and rebuilt by registering every reader that holds a
            // card, when the provider is INSIGHT.
            dictCardSession.Clear();
            foreach (SCardmgr reader in listOfReaders)
            {
                if (reader.CardHandle == 0)
                {
                    reader.HasCard = false;
                }
                else
                {
                    reader.HasCard = true;
                    if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
                        RegisterCardToInsight(reader);
                }
            }

            // The redraw is queued on the dashboard's dispatcher because this handler is not
            // running on the UI thread.
            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateForDashboard(RedrawDashboard));

        }

        public void DeviceRemoved_Event(object sender, EventArrivedEventArgs e)
        {
            // Mirror of DeviceInserted_Event for removals: the readers are rebuilt, the monitor
            // recreated, and the sessions cleared and re-registered.
            ManagementBaseObject device = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            Add2Console(string.Format("{0} has been removed", device.Properties["Caption"].Value), true);
            Add2Log(string.Format("{0} has been removed", device.Properties["Caption"].Value), true);
            SCardmgr.initialize();
            listOfReaders = SCardmgr.getReadersList();
            if (PCSC_Monitor != null) PCSC_Monitor.Cancel();
            PCSC_Monitor = CreateMonitoring(listOfReaders);
            dictCardSession.Clear();
            foreach (SCardmgr reader in listOfReaders)
            {
                if (reader.CardHandle == 0)
                {
                    reader.HasCard = false;
                }
                else
                {
                    reader.HasCard = true;
                    if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
                        RegisterCardToInsight(reader);
                }
            }

            // Queued redraw of the rebuilt list on the dashboard's UI thread.
            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateForDashboard(RedrawDashboard));
        }
        #endregion
        #endregion

        #region MONITORING_EVENTS
        public void monitor_StatusChanged(object sender, StatusChangeEventArgs e)
        {
            // Only logs the reader's new state.
            Add2Console(string.Format("[{0}] Status Changed. New state: {1}", e.ReaderName, e.NewState), true);
            Add2Log(string.Format("[{0}] Status Changed. New state: {1}", e.ReaderName, e.NewState), true);
        }

        public void monitor_Initialized(object sender, CardStatusEventArgs e)
        {
            // Only logs that the reader is initialising.
            Add2Console(string.Format("[{0}] Initializing.", e.ReaderName), true);
            Add2Log(string.Format("[{0}] Initializing.", e.ReaderName), true);
        }

        public void monitor_CardRemoved(object sender, CardStatusEventArgs e)
        {
            Add2Console(string.Format("[{0}] - card has been removed.", e.ReaderName), true);
            Add2Log(string.Format("[{0}] Card was Removed.", e.ReaderName), true);
            // Every reader whose name matches loses its card flag and its Insight session, so
            // ProcessInsightTachoData stops polling it.
            for (int i = listOfReaders.Count - 1; i >= 0; i--)
            {
                if (e.ReaderName.Equals(listOfReaders[i].ReaderName))
                {
                    listOfReaders[i].HasCard = false;
                    dictCardSession.Remove(listOfReaders[i].ID);
                }
            }
            // Redraw queued at Render priority, passing the current list.
            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Render, new RedrawDashBoard(RedrawDashboard), listOfReaders);
        }

        public void monitor_CardInserted(object sender, CardStatusEventArgs e)
        {
            Add2Console(string.Format("[{0}] card has been inserted.", e.ReaderName), true);
            Add2Log(string.Format("[{0}] Card was Inserted.", e.ReaderName), true);
            for (int i = listOfReaders.Count - 1; i >= 0; i--)
            {
                if (e.ReaderName.Equals(listOfReaders[i].ReaderName))
                {
                    // The reader is reset before being marked as holding a card and registered
                    // with Insight, so registration reads the new card.
                    listOfReaders[i].RESET();
                    listOfReaders[i].HasCard = true;
                    if (_currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
                        RegisterCardToInsight(listOfReaders[i]);
                }
            }
            // Redraw queued at Render priority so the dashboard shows the newly inserted card.
            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Render, new RedrawDashBoard(RedrawDashboard), listOfReaders);
        }

        public void monitor_MonitorException(object sender, PCSCException ex)
        {
            // PC/SC monitor errors are only logged.
            Add2Console(string.Format("Exception. Msg: {0}", ex.Message), true);
            Add2Log(string.Format("Exception. Msg: {0}", ex.Message), true);
        }

        private SCardMonitor CreateMonitoring(List<SCardmgr> readers)
        {
            SCardMonitor monitor;
            try
            {

                // Each monitor gets its own context with system scope.
                SCardContext ctx = new SCardContext();
                monitor = new SCardMonitor(ctx, SCardScope.System);

                // With no readers, the monitor is returned without handlers and without being
                // started.
                if (readers.Count == 0) { return monitor; }

                monitor.CardInserted += new CardInsertedEvent(monitor_CardInserted);
                monitor.CardRemoved += new CardRemovedEvent(monitor_CardRemoved);
                monitor.MonitorException += new MonitorExceptionEvent(monitor_MonitorException);

                // The monitor is started on the names of all current readers, which the card event
                // handlers then compare with ReaderName.
                string[] readerArray = new string[readers.Count];
                int i = 0;
                foreach (SCardmgr reader in readers)
                {
                    readerArray[i] = reader.ReaderName;
                    i++;
                }
                monitor.Start(readerArray);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing smart-card service or driver, is logged and null
                // is returned, so later code checks PCSC_Monitor for null before cancelling it.
                Add2Console("Driver for Smart Card isn`t available on this machine.", true);
                Add2Log("Driver for Smart Card isn`t available on this machine.", true);
                Add2ErrLog(ex);
                return null;
            }
            return monitor;
        }
        #endregion

        #region TIMER  
        /// <summary>
        /// Check every CheckingInterval seconds if server sent message. If so, processes requests and sends back APDUs or
        /// switches card reader on certain mode (followed by reset on server)
        /// </summary>
        /// <param name="sender">Timer as sender.</param>
        /// <param name="e">Event arguments.</param>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // The bar and the remaining-seconds text are updated on every tick. Example: interval
            // 30 at counter 12 shows "18 s".
            MyProgressBar.Value = TimerCounter;
            StatusText.Text = (_currentSettings.CheckingInterval - TimerCounter).ToString() + " s";

            // With INSIGHT, the token is refreshed whenever IsSessionExpired(60) reports it due.
            // This check runs on every one-second tick, independent of the polling countdown.
            if (InsightApi.IsSessionExpired(60) && _currentSettings.SessionProvider == AuthenticationProvider.INSIGHT)
            {
                Add2Console("Session expiration time is approaching. (RefreshToken will be called)", DEBUG_MODE);
                Add2Log("Session expiration time is approaching. (RefreshToken will be called)", DEBUG_MODE);
                ErrorResponse error = InsightApi.RefreshToken();
                if (error != null)
                {
                    Add2Console(string.Format("Session restoring failed.\r\n{0} ({1})", error.Message, error.StatusCode), DEBUG_MODE);
                    Add2Log(string.Format("Session restoring failed.\r\n{0} ({1})", error.Message, error.StatusCode), DEBUG_MODE);
                }
                else
                {
                    Add2Console("Session has been successfully restored.", DEBUG_MODE);
                    Add2Log("Session has been successfully restored.", DEBUG_MODE);
                }
            }

            // The counter runs from 0 up to the interval, and processing happens on the tick after
            // it reaches it. Example: interval 30 means counters 0 to 29 step up to 30 and the
            // next tick polls, so one poll every 31 ticks.
            if (TimerCounter < _currentSettings.CheckingInterval)
            {
                TimerCounter++;
            }
            else
            {
                TimerCounter = 0;
                // The timer is stopped while polling and restarted afterwards, so a slow poll does
                // not eat into the next interval.
                Timer.Stop();
                Add2Console("|.......TimerCounter is elapsed - processing is started.......|", DEBUG_MODE);
                Add2Log("|.......TimerCounter is elapsed - processing is started.......|", DEBUG_MODE);


                MyProgressBar.Maximum = _currentSettings.CheckingInterval;

                // Each provider has its own polling path. For any other provider value nothing is
                // polled, but the timer still restarts.
                switch (_currentSettings.SessionProvider)
                {
                    case AuthenticationProvider.INSIGHT:
                        ProcessInsightTachoData();
                        break;
                    case AuthenticationProvider.SWIFT:
                        ProcessSwiftTachoData();
                        break;
                }
                Timer.Start();
                Add2Console("|.......TimerCounter is elapsed - processing is finished.......|", DEBUG_MODE);
                Add2Log("|.......TimerCounter is elapsed - processing is finished.......|", DEBUG_MODE);
            }
        }

        /// <summary>
        /// Timer for automatic downloading of the tacho files from server.
        /// </summary>
        /// <param name="sender">Timer.</param>
        /// <param name="e">EventARgs.</param>
        private void TimerTachoDownloader_Tick(object sender, EventArgs e)
        {
            // Runs when the hour matches and the minute is within one of TachoMinutes. Example:
            // "14:30" matches 14:29, 14:30 and 14:31, so up to three downloads run; "2:0" matches
            // only 02:00 and 02:01.
            DateTime dtNow = DateTime.Now;
            if (dtNow.Hour == _currentSettings.TachoHours && dtNow.Minute >= (_currentSettings.TachoMinutes - 1) && dtNow.Minute <= (_currentSettings.TachoMinutes + 1))
            {
                switch (_currentSettings.SessionProvider)
                {
                    // INSIGHT has no download action here, so inside the window only SWIFT
                    // downloads anything.
                    case AuthenticationProvider.INSIGHT:
                        break;
                    case AuthenticationProvider.SWIFT:
                        ProcessSwiftTachoFiles();
                        break;
                }
            }
        }

        /// <summary>
        /// Processing of tacho file upload from tachograph to server.
        /// </summary>
        public void ProcessSwiftTachoFiles()
        {
            // The poll timer is stopped for the whole download and restarted in finally, so no
            // poll runs in between, even after the early return.
            Timer.Stop();
            try
            {
                DateTime nowDate = DateTime.Now;

                // TachoDayRange is read from the application settings. Example: "1" at 02:00:30.4
                // gives a window from 02:00:30 the day before to 02:00:30 today, with fractions of
                // a second dropped.
                int range = Convert.ToInt16(Properties.Settings.Default.TachoDayRange);
                DateTime dtStart = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, nowDate.Hour, nowDate.Minute, nowDate.Second).AddDays(-range);
                DateTime dtEnd = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, nowDate.Hour, nowDate.Minute, nowDate.Second);

                Add2Console(string.Format("Checking TACHO files from: {0} to: {1}", dtStart, dtEnd), DEBUG_MODE);
                Add2Log(string.Format("Checking TACHO files from: {0} to: {1}", dtStart, dtEnd), DEBUG_MODE);

                // Tacho downloads need a SWIFT session. Without one the method logs and returns,
                // and finally restarts the timer.
                if (SessionResponse == null || string.IsNullOrEmpty(SessionResponse.session_id))
                {
                    Add2Console("Session is null.", DEBUG_MODE);
                    Add2Console("Checking TACHO files done.", DEBUG_MODE);
                    Add2Log("Session is null.", DEBUG_MODE);
                    Add2Log("Checking TACHO files done.", DEBUG_MODE);
                    return;
                }
                // A null result means the listing failed and nothing is downloaded. An empty list
                // means there is nothing to fetch.
                List<TachoFile> retTachoFiles = CheckTachoFilesList(dtStart, dtEnd);
                if (retTachoFiles != null)
                {
                    Add2Console("Number of downloading file: " + retTachoFiles.Count, DEBUG_MODE);
                    Add2Log("Number of downloading file: " + retTachoFiles.Count, DEBUG_MODE);
                    foreach (TachoFile file in retTachoFiles)
                    {
                        DownloadTachoFile(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Add2Console("Checking TACHO files ERR. Message: " + ex.Message, DEBUG_MODE);
                Add2ErrLog(ex);
            }
            finally
            {
                // The timer restarts whether the download succeeded, failed or returned early.
                Timer.Start();
            }
            Add2Console("Checking TACHO files done.", DEBUG_MODE);
            Add2Log("Checking TACHO files done.", DEBUG_MODE);
        }

        public void ProcessInsightTachoFiles()
        {
        }

        /// <summary>
        /// Get list of the tacho files in range.
        /// </summary>
        /// <param name="start">Start date.</param>
        /// <param name="end">End date.</param>
        /// <returns></returns>
        private List<TachoFile> CheckTachoFilesList(DateTime start, DateTime end)
        {
            try
            {
                Add2Console("CheckTachoFilesList method started", DEBUG_MODE);
                Add2Log("CheckTachoFilesList method started", DEBUG_MODE);
                // Session id and both datetimes in "yyyy-MM-dd HH:mm:ss" form are passed as query
                // parameters.
                string queryString = string.Format(@"session_id={0}&start_datetime={1}&end_datetime={2}", SessionResponse.session_id, start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"));
                Add2Console(string.Format("Send tacho files request to {0}. parameters: {1}", WS.URL_TACHO, queryString), DEBUG_MODE);
                Add2Log(string.Format("Send tacho files request to {0}. parameters: {1}", WS.URL_TACHO, queryString), DEBUG_MODE);
                // TachoDownload.Download sends the query. Only an HTTP 200 answer is parsed, and
                // any other status is logged and returns null.
                HttpWebResponse response = TachoDownload.Download(queryString);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    List<TachoFile> retTachoFiles = new List<TachoFile>();
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseText = reader.ReadToEnd();
                        // The body is read as comma-separated file names. Entries exactly two
                        // characters long are skipped.
                        string[] arrayNames = responseText.Split(',');
                        Add2Console(string.Format("Tacho files received: {0}", arrayNames.Length), DEBUG_MODE);
                        Add2Log(string.Format("Tacho files received: {0}", arrayNames.Length), DEBUG_MODE);
                        foreach (string fileName in arrayNames)
                        {
                            if (fileName.Length == 2)
                            {
                                continue;
                            }

                            string imei = string.Empty;
                            string dateFormat = string.Empty;

                            // TachoDownload.GetId extracts the IMEI and date part of each name.
                            // Names it cannot parse are logged and left out of the result.
                            if (TachoDownload.GetId(fileName, ref imei, ref dateFormat))
                            {
                                retTachoFiles.Add(new TachoFile(imei, dateFormat));
                            }
                            else
                            {
                                Add2Console(string.Format("Err in parsing file name: {0}.", fileName), DEBUG_MODE);
                                Add2Log(string.Format("Err in parsing file name: {0}.", fileName), DEBUG_MODE);
                            }
                        }
                    }
                    return retTachoFiles;
                }
                else
                {
                    Add2Console(string.Format("Response status code: {0}.", response.StatusCode), DEBUG_MODE);
                    Add2Log(string.Format("Response status code: {0}.", response.StatusCode), DEBUG_MODE);
                }
            }
            catch (Exception ex) { Add2Console("Checking TACHO files ERR. Message: " + ex.Message, DEBUG_MODE); Add2Log("Checking TACHO files ERR. Message: " + ex.Message, DEBUG_MODE); }
            Add2Console("CheckTachoFilesList method finished", DEBUG_MODE);
            Add2Log("CheckTachoFilesList method finished", DEBUG_MODE);
            // Reached after a non-200 status or an exception; null tells ProcessSwiftTachoFiles to
            // download nothing.
            return null;
        }

        /// <summary>
        /// Download particular tacho file.
        /// </summary>
        /// <param name="item"></param>
        private void DownloadTachoFile(TachoFile item)
        {
            try
            {
                Add2Console("DownloadTachoFile method started", DEBUG_MODE);
                Add2Log("DownloadTachoFile method started", DEBUG_MODE);
                // Each file is requested by its name together with the session id.
                string queryString = string.Format(@"session_id={0}&id={1}", SessionResponse.session_id, item.FileName);
                string cookieString = string.Empty;
                Add2Console(string.Format("Send tacho files request to {0}. parameters: {1}", WS.URL_TACHO, queryString), DEBUG_MODE);
                Add2Log(string.Format("Send tacho files request to {0}. parameters: {1}", WS.URL_TACHO, queryString), DEBUG_MODE);
                // The cookie string returned by Download2 is not used further.
                byte[] response = TachoDownload.Download2(queryString, ref cookieString);
                // The bytes are saved under the file's name in TachoStoragePath.
                // SaveStringAsFile's result decides which message is logged. Exceptions are
                // logged, so the remaining files still download.
                if (TachoDownload.SaveStringAsFile(_currentSettings.TachoStoragePath, item.FileName, response))
                {
                    Add2Console(string.Format("Tacho file was downloaded. File:{0}, IMEI:{1}.", item.FileName, item.IMEI), DEBUG_MODE);
                    Add2Log(string.Format("Tacho file was downloaded. File:{0}, IMEI:{1}.", item.FileName, item.IMEI), DEBUG_MODE);
                }
                else
                {
                    Add2Console(string.Format("Tacho file was NOT downloaded. File:{0}, IMEI:{1}.", item.FileName, item.IMEI), DEBUG_MODE);
                    Add2Log(string.Format("Tacho file was NOT downloaded. File:{0}, IMEI:{1}.", item.FileName, item.IMEI), DEBUG_MODE);
                }
            }
            catch (Exception ex) { Add2Console("Checking TACHO files ERR. Message: " + ex.Message, DEBUG_MODE); Add2Log("Checking TACHO files ERR. Message: " + ex.Message, DEBUG_MODE); }
            Add2Console("DownloadTachoFile method finished", DEBUG_MODE);
            Add2Log("DownloadTachoFile method finished", DEBUG_MODE);
        }
        #endregion

        #region CLOSE CARD AND UNLOCK SYSTEM ON TIMEOUT
        /// <summary>
        /// Conting down table for every connected reader.
        /// </summary>        
        private void CountDown(int ReaderIndex)
        {
            // Any previous timer of this reader is disposed and replaced, so calling again
            // restarts the full TimeOut instead of adding a second timer.
            if (listOfReaders[ReaderIndex].CountDown != null)
            {
                listOfReaders[ReaderIndex].CountDown.Dispose();
            }
            listOfReaders[ReaderIndex].CountDown = new System.Timers.Timer();
            // Elapsed fires on a thread-pool thread. The lambda captures the index, so the reader
            // is looked up in listOfReaders when the timer fires.
            listOfReaders[ReaderIndex].CountDown.Elapsed += (sender, e) => KeepAliveElapsed(ReaderIndex);
            // The interval is TimeOut in milliseconds. Example: 3 minutes gives 180000. A zero
            // TimeOut makes the Interval setter throw, because the interval must be positive.
            listOfReaders[ReaderIndex].CountDown.Interval = _currentSettings.TimeOut.TotalMilliseconds;
            listOfReaders[ReaderIndex].CountDown.Start();
        }

        /// <summary>
        /// Conting down table for every connected reader.
        /// </summary>        
        private void CountDown(SCardmgr reader)
        {
            // Same as the index overload, but the lambda captures the reader object itself.
            if (reader.CountDown != null) reader.CountDown.Dispose();
            reader.CountDown = new System.Timers.Timer();
            reader.CountDown.Elapsed += (sender, e) => KeepAliveElapsed(reader);
            reader.CountDown.Interval = _currentSettings.TimeOut.TotalMilliseconds;
            reader.CountDown.Start();
        }

        /// <summary>
        /// Set up after reader HAS passed timeout period.
        /// </summary>
        /// <param name="index"></param>
        private void KeepAliveElapsed(int index)
        {
            // Runs on a timer thread when no request renewed the lock. It stops the timer first so
            // it does not fire again, then unlocks, closes the card and queues a dashboard redraw
            // on the UI thread.
            StopCountDown(listOfReaders[index]);
            Unlock(listOfReaders[index]);
            if (listOfReaders[index].closeCard())
            {
                Add2Console(string.Format(@"Connection to card reader ""{0}"" has been closed.", listOfReaders[index].ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"Connection to card reader ""{0}"" has been closed.", listOfReaders[index].ReaderName), true);
            }
            else
            {
                Add2Console(string.Format(@"Closing connection to card reader ""{0}"" failed.", listOfReaders[index].ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"Closing connection to card reader ""{0}"" failed.", listOfReaders[index].ReaderName), true);
            }
            // The redraw goes through the dashboard's dispatcher because this code is not on the
            // UI thread. The console lines are marshalled by Add2Console itself.
            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateForDashboard(RedrawDashboard));
            Add2Console(string.Format("Timeout for reader: {0}", listOfReaders[index].ReaderName), DEBUG_MODE);
            Add2Log(string.Format("Timeout for reader: {0}", listOfReaders[index].ReaderName), true);
        }

        /// <summary>
        /// Set up after reader HAS passed timeout period.
        /// </summary>
        /// <param name="reader"></param>
        private void KeepAliveElapsed(SCardmgr reader)
        {
            // Same sequence as the index overload, applied to the captured reader object: stop,
            // unlock, close the card, then redraw.
            StopCountDown(reader);
            Unlock(reader);
            if (reader.closeCard())
            {
                Add2Console(string.Format(@"Connection to card reader ""{0}"" has been closed.", reader.ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"Connection to card reader ""{0}"" has been closed.", reader.ReaderName), true);
            }
            else
            {
                Add2Console(string.Format(@"Closing connection to card reader ""{0}"" failed.", reader.ReaderName), DEBUG_MODE);
                Add2Log(string.Format(@"Closing connection to card reader ""{0}"" failed.", reader.ReaderName), true);
            }

            frmDashBoard.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateForDashboard(RedrawDashboard));
            Add2Console(string.Format("Timeout for reader: {0}", reader.ReaderName), DEBUG_MODE);
            Add2Log(string.Format("Timeout for reader: {0}", reader.ReaderName), true);
        }

        private void StopCountDown(SCardmgr reader)
        {
            // Expects CountDown to have created this reader's timer already; a reader that never
            // had one throws here.
            reader.CountDown.Stop();
        }

        private void StopCountDown(int index)
        {
            // Same requirement: the reader at this index must already have a timer from CountDown.
            listOfReaders[index].CountDown.Stop();
        }
        #endregion

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The exception is logged and shown with a request to restart the application.
            Log.writeInfo("--------------------------------------------> UnhandledException");
            Log.writeError(e.Exception);
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Caught unhandled exception");
            builder.AppendLine(e.Exception.ToString());
            builder.AppendLine("\nPlease restart the application.");
            MessageBox.Show(builder.ToString(), "Unhandled Exception");
            // Marking the exception as handled keeps the application running after the message box
            // closes.
            e.Handled = true;
        }
    }
}
