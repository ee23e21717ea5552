/*
 * Asks for a name for the current watermark set. OK stores the text in SettingsName and closes
 * with a true result; with an empty box it does nothing. The main window uses the name as the
 * settings file name.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for SaveWatermark.xaml
    /// </summary>
    public partial class SaveWatermark : Window
    {
        public string SettingsName;

        public SaveWatermark()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (txtName.Text != "")
            {
                this.SettingsName = txtName.Text;
                this.DialogResult = true;
                Close();
            }
        }
    }
}
