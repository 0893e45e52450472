using System;

namespace BraroRio.Utility
{
    /// <summary>
    /// server the program logs in to
    /// </summary>
    public enum AuthenticationProvider
    {
        /// <summary>
        /// explicit values keep each provider's number fixed even if members are reordered or
        /// added.
        /// </summary>
        SWIFT = 0,
        INSIGHT = 1
    }

    /// <summary>
    /// the user's settings as the program uses them (read from Properties.Settings by WS.LoadUserSettings)
    /// </summary>
    public class UserSettings
    {
        public AuthenticationProvider SessionProvider;
        public string UserName;
        public string Password;
        /// <summary>
        /// seconds between two checks for messages
        /// </summary>
        public int CheckingInterval;
        /// <summary>
        /// time a card stays locked
        /// </summary>
        public TimeSpan TimeOut;
        public string DebugFolderPath;
        public string DebugFilePath;
        public string TachoStoragePath;
        public string TachoDayRange;
        public int TachoHours;
        public int TachoMinutes;
        /// <summary>
        /// Insight organisation, -1 for none
        /// </summary>
        public int DefaultOrganisation;
    }
}
