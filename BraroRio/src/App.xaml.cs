using System.Windows;

namespace BraroRio
{
    /// <summary>
    /// Interaction logic for App.xaml: the start of the program, which opens MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
