/*
 * Holds the service endpoint URLs and a title suffix as public mutable fields. DecodeResponse
 * turns a numeric result-code string into readable bracketed text. LoadUserSettings migrates and
 * reloads the stored Properties.Settings, fills blank values with defaults and copies them into a
 * new UserSettings object.
 */
using System;
using System.Linq;

namespace BraroRio.Utility
{
    public static class WS
    {
        /// <summary>
        /// These are static fields, not const or readonly, so any code can repoint the endpoints at
        /// run time.
        /// </summary>
        public static string URL_LOGIN = @"https://portal.example/cgi-bin/soap/session.cgi/Session1";
        public static string URL_MESSAGE = @"https://portal.example/cgi-bin/soap/message.cgi/Message1";
        public static string URL_TACHO = @"https://portal.example/soap/TachoDownload1.php";
        public static string URL_INSIGHT = @"https://api.example:8443";
        public static string TITLE_SUFFIX = "LIVE";
        /// <summary>
        /// Maps a code string to "[code = text]"; unlisted codes such as "42" give "[42 =
        /// UNKNOWN]", and a null code falls to default and gives "[ = UNKNOWN]".
        /// </summary>
        public static string DecodeResponse(string code)
        {


            switch (code)
            {
                case "0":
                    return "[0 = No error]";
                case "1":
                    return "[1 = The session id provided in the request is invalid or has expired]";
                case "2":
                    return "[2 = There was an internal database related error]";
                case "3":
                    return "[3 = You do not have permission to call the method]";
                case "4":
                    return "[4 = This method is deprecated or not yet implemented]";
                case "5":
                    return "[5 = Adding a new record which already exists]";
                case "6":
                    return "[6 = One of the parameters provided were invalid]";
                case "7":
                    return "[7 = No corresponding data was found for the provided request parameters]";
                case "1000":
                    return "[1000 = An unknown or unhandled exception has error occured]";
                default:
                    return string.Format("[{0} = UNKNOWN]",code);
            }
        }


        public static UserSettings LoadUserSettings()
        {
            UserSettings settings;

            settings = new UserSettings();

            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoaming);

            // When the stored flag is set, Upgrade pulls in values from the previous settings
            // version; clearing and saving the flag makes this happen only once.
            if (BraroRio.Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            // Reload rereads the stored values and drops unsaved in-memory changes; the defaults
            // filled in below are never saved by this method.
            BraroRio.Properties.Settings.Default.Reload();
            if (String.IsNullOrEmpty(Properties.Settings.Default.UserName)) { Properties.Settings.Default.UserName = "username"; }
            if (String.IsNullOrEmpty(Properties.Settings.Default.PassWord)) { Properties.Settings.Default.PassWord = "password"; }

            // Only 0 and 1 are mapped; any other value leaves SessionProvider as new
            // UserSettings() set it.
            switch (Properties.Settings.Default.AuthProvider)
            {
                case 0:
                    settings.SessionProvider = AuthenticationProvider.SWIFT;
                    break;
                case 1:
                    settings.SessionProvider = AuthenticationProvider.INSIGHT;
                    break;
            }

            // An empty debug folder falls back to the fixed folder, or to the system temp path if
            // that folder does not exist.
            if (String.IsNullOrEmpty(Properties.Settings.Default.DebugFolder))
            {
                Properties.Settings.Default.DebugFolder = @"C:\temp";
                if (!System.IO.Directory.Exists(Properties.Settings.Default.DebugFolder))
                {
                    Properties.Settings.Default.DebugFolder = System.IO.Path.GetTempPath();
                }
            }

            if (String.IsNullOrEmpty(Properties.Settings.Default.TachoDayRange)) { Properties.Settings.Default.TachoDayRange = "1"; }
            if (String.IsNullOrEmpty(Properties.Settings.Default.TachoAutomaticDownloader)) { Properties.Settings.Default.TachoAutomaticDownloader = "2:0"; }


            settings.UserName = Properties.Settings.Default.UserName;
            settings.Password = Properties.Settings.Default.PassWord;
            settings.CheckingInterval = Properties.Settings.Default.CheckingInterval;
            // Timeout is read as minutes, so a value of 5 gives a 5-minute TimeSpan.
            settings.TimeOut = new TimeSpan(0, Properties.Settings.Default.Timeout, 0);

            settings.DebugFolderPath = Properties.Settings.Default.DebugFolder;
            // If the stored value is a log file path rather than a folder, GetDirectoryName keeps
            // only its folder.
            if (settings.DebugFolderPath.Contains("InfoLog-"))
            {
                settings.DebugFolderPath = System.IO.Path.GetDirectoryName(Properties.Settings.Default.DebugFolder);
            }

            // One log file per local day, named InfoLog- plus the yyyy-MM-dd date.
            settings.DebugFilePath = System.IO.Path.Combine(settings.DebugFolderPath, String.Format("InfoLog-{0}.txt", DateTime.Now.ToString("yyyy-MM-dd")));
            settings.TachoStoragePath = Properties.Settings.Default.TachoStorage;
            settings.TachoDayRange = Properties.Settings.Default.TachoDayRange;

            // Expects hours:minutes, so the default 2:0 gives TachoHours 2 and TachoMinutes 0; a
            // value without ':' throws IndexOutOfRangeException and a non-number throws
            // FormatException.
            string[] temp = Properties.Settings.Default.TachoAutomaticDownloader.Split(':');
            settings.TachoHours = Convert.ToInt16(temp[0]);
            settings.TachoMinutes = Convert.ToInt16(temp[1]);

            settings.DefaultOrganisation = BraroRio.Properties.Settings.Default.DefaultOrganisation;

            return settings;
        }

    }
}
