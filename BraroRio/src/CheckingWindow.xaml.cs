/*
 * Shows a progress window while the dashboard's reader list is walked. Show disables the dashboard
 * and main window and stops the main window's Timer. btnNo_Click undoes all three and hides the
 * window, so any change to one must be mirrored in the other.
 */
using MahApps.Metro.Controls;
using BrateVan.WebServicesBase;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BraroRio
{
    /// <summary>
    /// Interaction logic for CheckingWindow.xaml
    /// </summary>
    public partial class CheckingWindow : MetroWindow
    {
        Dashboard _dashboard;
        MainWindow _mainwindow;
        public CheckingWindow(Dashboard dashboard, MainWindow mainwindow)
        {
            InitializeComponent();
            _dashboard = dashboard;
            _mainwindow = mainwindow;           
        }
        public void Show(string s)
        {
            lblText.Content = "...";
            _dashboard.IsEnabled = false;
            _mainwindow.IsEnabled = false;
            _mainwindow.Timer.Stop();
            this.Show();
            this.CheckData();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            _dashboard.IsEnabled = true;
            _mainwindow.IsEnabled = true;
            _mainwindow.Timer.Start();
            this.Hide();
        }
        private void CheckData()
        {
            ProgBar.Visibility = System.Windows.Visibility.Visible;
            ProgBar.IsIndeterminate = true;
            // The counter is 1-based, so the first of three readers shows as "[1/3] name".
            int i = 1;
            foreach (Readers reader in _dashboard.ListOfReaders)
            {
                // Each pass overwrites the label, so after the loop it shows only the last reader.
                lblText.Content = string.Format("[{0}/{1}] {2}", i, _dashboard.ListOfReaders.Count, reader.Name);
                i++;
            }
        }
    }
}
