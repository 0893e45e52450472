/*
 * Loads the user's settings into the form's fields, lets the user list Insight organisations and
 * the cards of one, and on Save checks the numbers and the download time before writing everything
 * to Properties.Settings.Default and closing. The organisation used by the card buttons and by
 * Save is the one picked in cbxOrganisation. That list is filled only by the organisations button;
 * until then, or when nothing matches, the saved default organisation is used. Every Insight
 * failure is written to tbkStatus and ends the handler.
 */
using MahApps.Metro.Controls;
using BraroRio.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BraroRio
{
    /// <summary>
    /// Interaction logic for SettingsForm.xaml: edits and saves the user's settings, picks the Insight organisation
    /// and shows or deletes its cards
    /// </summary>
    public partial class SettingsForm : MetroWindow
    {
        private MainWindow _mainwindow;

        public SettingsForm(MainWindow mainwindow)
        {
            InitializeComponent();
            _mainwindow = mainwindow;
            UserSettings settings = WS.LoadUserSettings();
            cbxProvider.SelectedIndex = (int)settings.SessionProvider;
            tbxUserName.Text = settings.UserName;
            pbxPassword.Password = settings.Password;
            tbxCheckingInterval.Text = settings.CheckingInterval.ToString();
            // The time-out is shown in whole minutes, truncated, so 90 seconds shows as 1.
            tbxTimeout.Text = ((int)settings.TimeOut.TotalMinutes).ToString();
            tbxDebugFolder.Text = settings.DebugFolderPath;
            tbxTachoStorage.Text = settings.TachoStoragePath;
            tbxTachoDayRange.Text = settings.TachoDayRange;
            // Hours and minutes are written without padding, so 2 and 5 give "2:5", which the
            // "H:m" pattern in btnSave_Click parses back.
            tbxTachoDownloader.Text = string.Format("{0}:{1}", settings.TachoHours, settings.TachoMinutes);
        }

        private int selectedOrganisation()
        {
            Organisation organisation = cbxOrganisation.SelectedItem as Organisation;
            // When nothing is selected, as before the organisations are loaded, the saved default
            // organisation id is used.
            return organisation == null ? Properties.Settings.Default.DefaultOrganisation : organisation.id;
        }

        private void showError(ErrorResponse error)
        {
            tbkStatus.Text = string.Format("Error {0}: {1}", error.StatusCode, error.Message);
        }

        private void btnOrganisations_Click(object sender, RoutedEventArgs e)
        {
            // Logs in only when the session has expired; a non-empty string from Login is taken as
            // the failure text and ends the handler.
            if (InsightApi.IsSessionExpired())
            {
                string login = InsightApi.Login(tbxUserName.Text, pbxPassword.Password);
                if (!string.IsNullOrEmpty(login))
                {
                    tbkStatus.Text = login;
                    return;
                }
            }
            List<Organisation> organisations = new List<Organisation>();
            ErrorResponse error = InsightApi.GetOrganisationList(ref organisations);
            if (error != null)
            {
                showError(error);
                return;
            }
            cbxOrganisation.ItemsSource = organisations;
            // Preselects the saved default. When no organisation has that id, FirstOrDefault gives
            // null, nothing is selected and selectedOrganisation keeps returning the default.
            cbxOrganisation.SelectedItem = organisations.FirstOrDefault(o => o.id == Properties.Settings.Default.DefaultOrganisation);
            tbkStatus.Text = string.Format("{0} organisations", organisations.Count);
        }

        private void btnCards_Click(object sender, RoutedEventArgs e)
        {
            List<CardCreation> cards = new List<CardCreation>();
            ErrorResponse error = InsightApi.GetCardList(selectedOrganisation(), ref cards);
            if (error != null)
            {
                showError(error);
                return;
            }
            lbxCards.ItemsSource = cards;
            tbkStatus.Text = string.Format("{0} cards", cards.Count);
        }

        private void btnDeleteCard_Click(object sender, RoutedEventArgs e)
        {
            CardCreation card = lbxCards.SelectedItem as CardCreation;
            if (card == null)
                return;
            ErrorResponse error = InsightApi.DeleteCard(card.id, selectedOrganisation());
            if (error != null)
            {
                showError(error);
                return;
            }
            // Reloads the list after a successful delete by running the cards handler again, so
            // the status shows the new count.
            btnCards_Click(sender, e);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int checkingInterval, timeout;
            // Both numbers must parse and be at least 1, so "0", "-3" or "1.5" are refused and
            // nothing is saved.
            if (!int.TryParse(tbxCheckingInterval.Text, out checkingInterval) || checkingInterval < 1
                || !int.TryParse(tbxTimeout.Text, out timeout) || timeout < 1)
            {
                tbkStatus.Text = "The checking interval and the time-out must be whole numbers of at least 1.";
                return;
            }
            DateTime downloadTime;
            // Only the format is checked: 24-hour time with one or two digits in each part, as
            // "14:30". The text as typed is what gets stored.
            if (!DateTime.TryParseExact(tbxTachoDownloader.Text, "H:m", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out downloadTime))
            {
                tbkStatus.Text = "The download time must be hours:minutes, as 2:00.";
                return;
            }
            // SelectedIndex is -1 when nothing is selected; it is raised to 0, the first entry.
            Properties.Settings.Default.AuthProvider = Math.Max(0, cbxProvider.SelectedIndex);
            Properties.Settings.Default.UserName = tbxUserName.Text;
            Properties.Settings.Default.PassWord = pbxPassword.Password;
            Properties.Settings.Default.CheckingInterval = checkingInterval;
            Properties.Settings.Default.Timeout = timeout;
            Properties.Settings.Default.DebugFolder = tbxDebugFolder.Text;
            Properties.Settings.Default.TachoStorage = tbxTachoStorage.Text;
            Properties.Settings.Default.TachoDayRange = tbxTachoDayRange.Text;
            Properties.Settings.Default.TachoAutomaticDownloader = tbxTachoDownloader.Text;
            Properties.Settings.Default.DefaultOrganisation = selectedOrganisation();
            // Settings are saved before Close, and only after every check above has passed; a
            // failed check leaves the form open.
            Properties.Settings.Default.Save();
            Close();
        }
    }
}
