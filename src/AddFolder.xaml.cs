/*
 * Collects the options for importing a whole folder of videos: a folder path, whether to descend
 * into subfolders, and a comma-separated list of dotted extensions. The caller shows it as a
 * dialog and reads the three public fields after a true result. The subfolder choice is also kept
 * under the application's current-user registry key, and Window_Loaded restores it the next time
 * the dialog opens.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for AddFolder.xaml
    /// </summary>
    public partial class AddFolder : Window
    {
        public string FolderPath = "";
        public bool IncludeSubFolders = false;
        /// <summary>
        /// Built in btnOK_Click as dotted extensions joined by commas, e.g. ".mp4,.mkv". The main
        /// window splits it on commas and compares each entry with lowercased file extensions.
        /// </summary>
        public string Extensions = "";

        public AddFolder()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            FolderPath = txtFolder.Text;
            IncludeSubFolders = chkSubFolders.IsChecked.Value;
            // Saved as the text "True" or "False", which Window_Loaded reads back with bool.Parse.
            Common.SetRegValue(Registry.CurrentUser, "Software\\landaRen\\uMark-Video", "IncludeSubFolders", IncludeSubFolders.ToString());

            // Each checked box in the predefined panel adds its Tag, so a box tagged mp4 adds
            // ".mp4,".
            foreach (CheckBox item in stpPredefinedExtensions.Children)
            {
                if (item.IsChecked == true)
                {
                    Extensions += "." + item.Tag.ToString() + ",";
                }
            }

            string[] CustomExtensions = txtCustomExtensions.Text.Split(';');

            foreach (string Ext in CustomExtensions)
            {
                // Skips the empty pieces left by doubled or trailing semicolons, e.g. "mkv;;ts;",
                // and trims the spaces around each one, e.g. in "mkv; ts".
                if (!string.IsNullOrWhiteSpace(Ext))
                {
                    Extensions += "." + Ext.Trim() + ",";
                }
            }


            // Drops the final comma, so ".mp4,.mkv," becomes ".mp4,.mkv". If nothing is chosen the
            // field stays empty.
            if (Extensions != "")
            {
                Extensions = Extensions.Substring(0, Extensions.Length - 1);
            }

            this.DialogResult = true;
            Close();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();

            // Only paths longer than three characters seed the browser, so a bare drive root such
            // as C:\ or an empty box is not passed in.
            if (txtFolder.Text.Length > 3)
            {
                fbd.SelectedPath = txtFolder.Text;
            }

            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFolder.Text = fbd.SelectedPath;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string IncludeSubFolders = Common.GetRegValue(Registry.CurrentUser, "Software\\landaRen\\uMark-Video", "IncludeSubFolders");

            // An empty value means nothing was saved yet, so the checkbox keeps its designer
            // default.
            if (IncludeSubFolders != "")
            {
                this.chkSubFolders.IsChecked = bool.Parse(IncludeSubFolders);
            }
        }
    }
}
