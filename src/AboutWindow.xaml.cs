/*
 * Shows the about dialog. On load it sets the version label to "Pro v" plus the version in Pro
 * mode and to "v" plus the version otherwise. OK closes the dialog with a true result, and a mouse
 * press on the link label opens the product web page through the shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void lb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.software-vendor.example/products/umark-video/default.aspx");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only Pro mode gets the "Pro" prefix, so trial users in Pro mode see it too.
            if (Common.ProgramMode == Common.Mode.Pro)
            {
                lblVersion.Content = "Pro v" + Common.AppVersion;
            }
            else
            {
                lblVersion.Content = "v" + Common.AppVersion;
            } 
        }
    }
}
