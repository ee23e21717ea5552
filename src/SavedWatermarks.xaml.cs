/*
 * Lists the saved watermark files and lets the user load, rename or delete one. Window_Loaded
 * fills the list with one entry per .settings file in the Settings folder, showing the file name
 * without its extension. Every later action rebuilds the file path from that text, so an entry and
 * its file stay linked by name. OK, or a double-click, returns the chosen name in SettingsToLoad,
 * which the main window passes to LoadSavedWatermark.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Collections.ObjectModel; 

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for SavedWatermarks.xaml
    /// </summary>
    public partial class SavedWatermarks : Window
    {
        /// <summary>
        /// Bound as the list's source in Window_Loaded. Entries carry only an icon and a name, with
        /// no Watermark object attached.
        /// </summary>
        private ObservableCollection<WatermarkItem> Watermarks = new ObservableCollection<WatermarkItem>();
        public string SettingsToLoad = "";

        public SavedWatermarks()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lvWatermarks.SelectedIndex > -1)
            {
                // The display text is the settings file name without its extension, which is
                // exactly what LoadSavedWatermark expects.
                this.SettingsToLoad = ((WatermarkItem)lvWatermarks.SelectedItem).DisplayText;
                this.DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please select a watermark to load or click Cancel.", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lvWatermarks.ItemsSource = Watermarks;
            string Folder = Common.AppDataFolder + "\\Settings";
            // A missing Settings folder just leaves the list empty.
            if (Directory.Exists(Folder))
            {
                DirectoryInfo Dir = new DirectoryInfo(Folder);
                foreach (FileInfo fi in Dir.GetFiles("*.settings"))
                {
                    WatermarkItem item = new WatermarkItem();
                    item.Icon = "pack://application:,,,/Images/Save.png";
                    item.DisplayText = Path.GetFileNameWithoutExtension(fi.FullName);
                    Watermarks.Add(item);
                }
            }
        }

        private void lvWatermarks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.lvWatermarks.SelectedIndex >-1)
            {
                // Reuses the OK logic; the null arguments are not read there.
                this.btnOK_Click(null, null);
            }
            
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem item = (WatermarkItem)lvWatermarks.SelectedItem;
                string OldFileName = string.Format("{0}\\Settings\\{1}.settings", Common.AppDataFolder, item.DisplayText);

                RenameWatermark rw = new RenameWatermark();
                rw.txtName.Text = item.DisplayText;
                // A true result means a non-blank name was entered.
                if ((bool)rw.ShowDialog())
                {
                    string NewFileName = string.Format("{0}\\Settings\\{1}.settings", Common.AppDataFolder , rw.txtName.Text);
                    // An existing target name is refused before the move, because File.Move does
                    // not replace files.
                    if (File.Exists(NewFileName))
                    {
                        MessageBox.Show("The selected file name already exists", "µMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        try
                        {
                            File.Move(OldFileName, NewFileName);
                            // DisplayText changes only after the move succeeds, so the entry keeps
                            // pointing at the real file.
                            item.DisplayText = rw.txtName.Text;
                        }
                        catch
                        {
                            MessageBox.Show("Error renaming watermark!", "µMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                }
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lvWatermarks.SelectedIndex > -1)
            {
                if (MessageBox.Show("Are you sure you want to delete the selected watermark?", "uMark", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    WatermarkItem item = (WatermarkItem)lvWatermarks.SelectedItem;
                    string Filename = string.Format("{0}\\Settings\\{1}.settings", Common.AppDataFolder, item.DisplayText);
                    try
                    {
                        File.Delete(Filename);
                        // The list entry is removed only if the delete did not throw.
                        Watermarks.Remove((WatermarkItem)lvWatermarks.SelectedItem);
                    }
                    catch
                    {
                        MessageBox.Show("There was an error deleting the selected file!", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
            }
        }
    }
}
