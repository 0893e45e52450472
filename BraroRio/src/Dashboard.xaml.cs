using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace BraroRio
{
    /// <summary>
    /// a reader as the dashboard shows it
    /// </summary>
    public class Readers
    {
        public string Name { get; set; }
        public string Card { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// Interaction logic for Dashboard.xaml: each reader, its card and whether the card is locked
    /// </summary>
    public partial class Dashboard : MetroWindow
    {
        private MainWindow _mainwindow;
        private CheckingWindow _checkingWindow;

        public ObservableCollection<Readers> ListOfReaders { get; private set; }

        public Dashboard(MainWindow mainwindow)
        {
            // Created before InitializeComponent, so bindings set up while the XAML loads find a
            // collection.
            ListOfReaders = new ObservableCollection<Readers>();
            InitializeComponent();
            _mainwindow = mainwindow;
        }

        /// <summary>
        /// show the readers anew
        /// </summary>
        public void ReDraw(List<SCardmgr> readers)
        {
            // Cleared first, so a null list leaves the dashboard empty.
            ListOfReaders.Clear();
            if (readers == null)
                return;
            foreach (SCardmgr reader in readers)
            {
                // A reader without a card shows "no card" and no lock state.
                ListOfReaders.Add(new Readers
                {
                    Name = reader.ReaderName,
                    Card = reader.HasCard ? reader.ATR : "no card",
                    State = reader.HasCard ? (reader.IsLocked ? "locked" : "unlocked") : ""
                });
            }
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // Only one checking window exists at a time; clicking again shows the same one.
            if (_checkingWindow == null)
            {
                _checkingWindow = new CheckingWindow(this, _mainwindow);
                // closed with its close button: the windows and the polling back as after Cancel, and a new one next time
                _checkingWindow.Closed += delegate
                {
                    IsEnabled = true;
                    _mainwindow.IsEnabled = true;
                    _mainwindow.Timer.Start();
                    _checkingWindow = null;
                };
            }
            _checkingWindow.Show("");
        }

        /// <summary>
        /// the dashboard is hidden, not closed: the main window shows it again
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
