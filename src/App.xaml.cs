using System.Windows;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for App.xaml. StartupUri opens MainWindow, whose constructor runs the
    /// trial check and may close it before it is shown.
    /// </summary>
    public partial class App : Application
    {
    }
}
