/*
 * A reusable confirmation window that disables the main window while it shows. No and the close
 * button both collapse it and re-enable that window, and Yes calls MainWindow.ExitApp. Closing is
 * cancelled, so the same instance serves later Show and Show2 calls.
 */
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BraroRio
{
    /// <summary>
    /// Interaction logic for MyMessageBox.xaml
    /// </summary>
    public partial class MyMessageBox : MetroWindow
    {
        private MainWindow MainForm;
        public MyMessageBox()
        {
            InitializeComponent();            
        }
        /// <summary>
        /// MainForm is assigned only in Show or Show2, so one of them must run before this button
        /// is used.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {            
            this.Visibility = Visibility.Collapsed;
            MainForm.IsEnabled = true;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {            
            MainForm.ExitApp();
        }
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window object alive for reuse. MainForm is null-checked because
            // closing may come before any Show call.
            e.Cancel = true;
            this.Visibility = Visibility.Collapsed;
            if (MainForm != null) MainForm.IsEnabled = true;
        }
        public void Show(string text, MainWindow mainwindow)
        {
            lbl.Content = text;
            MainForm = mainwindow;
            MainForm.IsEnabled = false;
            this.Show();            
        }
        /// <summary>
        /// The 800×500 size and resize grip stay on the instance, because Show does not reset them.
        /// </summary>
        public void Show2(string text, MainWindow mainwindow)
        {
            lbl.Content = text;
            MainForm = mainwindow;
            MainForm.IsEnabled = false;
            this.Height = 500;
            this.Width = 800;
            this.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
            this.Show();
        }
    }
}
