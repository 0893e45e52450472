// Plain stand-in for MahApps.Metro, the WPF "Metro" styling library (not served as a package):
// MetroWindow is a plain WPF Window, and the library's XAML and CLR namespaces exist so that the program's windows compile.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro
{
    /// <summary>
    /// name of the library
    /// </summary>
    public static class MetroInfo
    {
        public const string Name = "MahApps.Metro stand-in";
    }
}

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// window of the Metro style: here a plain WPF window
    /// </summary>
    public class MetroWindow : Window
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// buttons of a Metro message dialog
    /// </summary>
    public enum MessageDialogStyle
    {
        /// <summary>
        /// Unlike the library, there are no auxiliary-button styles here.
        /// </summary>
        Affirmative,
        AffirmativeAndNegative
    }
}
