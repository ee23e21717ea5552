/*
 * Edits the export settings held in static Common fields. The constructor copies the current
 * values into the controls, and OK copies the controls back before closing with a true result. The
 * main window shows this dialog before each run, and the worker reads the same fields. Several
 * values are markers: -1 keeps the source's size, width or bitrate, "Same as source" keeps the
 * container, "None" means no suffix, and "OriginalFolder" writes beside each source.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for OutPutOptions.xaml
    /// </summary>
    public partial class OutputOptions : Window
    {
        public OutputOptions()
        {
            InitializeComponent();

            //OutputFormatStart
            if (Common.OutputFormat != "")
            {
                // Selects the item whose text equals the stored format. An empty format means
                // nothing was saved yet, so the first entry is taken.
                foreach (ComboBoxItem item in cmbFormat.Items)
                {
                    if (item.Content.ToString() == Common.OutputFormat)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }
            }
            else
            {
                cmbFormat.SelectedIndex = 0;
            }

            //OutputSizeStart
            if (Common.OutputSize != -1)
            {
                // Sizes of 25, 50 and 100 select their own buttons; any other value goes to the
                // custom box.
                if (Common.OutputSize == 25)
                {
                    radSize25.IsChecked = true;
                }
                else if (Common.OutputSize == 50)
                {
                    radSize50.IsChecked = true;
                }
                else if (Common.OutputSize == 100)
                {
                    radSize100.IsChecked = true;
                }
                else
                {
                    radSizeCustom.IsChecked = true;
                    txtCustomSize.Text = Common.OutputSize.ToString();
                }
            }
            else
            {
                radKeepOriginalSize.IsChecked = true;
            }

            //OutputWHStart
            if (Common.OutputWidth != -1)
            {
                // Matched by Tag text equal to the stored width. With -1 the combo keeps its
                // designer default, which OK then reads back.
                foreach (ComboBoxItem item in cmbSize.Items)
                {
                    if (item.Tag.ToString() == Common.OutputWidth.ToString())
                    {
                        item.IsSelected = true;
                        break;
                    }
                }
            }

            //VBitrateStart
            if (Common.VBitrate != -1)
            {
                // 1000 and 2000 kb/s select their own buttons; any other value goes to the custom
                // box.
                if (Common.VBitrate == 1000)
                {
                    radV1000.IsChecked = true;
                }
                else if (Common.VBitrate == 2000)
                {
                    radV2000.IsChecked = true;
                }
                else
                {
                    radVCustom.IsChecked = true;
                    txtVCustom.Text = Common.VBitrate.ToString();
                }
            }
            else
            {
                radVOriginal.IsChecked = true;
            }

            //ABitrateStart
            if (Common.RemoveAudio)
            {
                // Removing audio hides the bitrate choice, which is restored only while audio is
                // kept.
                radRemoveAudio.IsChecked = true;
            }
            else
            {
                if (Common.ABitrate != -1)
                {
                    if (Common.ABitrate == 96)
                    {
                        radA96.IsChecked = true;
                    }
                    else if (Common.ABitrate == 128)
                    {
                        radA128.IsChecked = true;
                    }
                    else
                    {
                        radACustom.IsChecked = true;
                        txtACustom.Text = Common.ABitrate.ToString();
                    }
                }
                else
                {
                    radAOriginal.IsChecked = true;
                }
            }


            //OverwriteStart
            if (Common.Overwrite)
            {
                // With overwrite stored, the suffix and path controls below are not set and keep
                // their designer defaults.
                radOverwrite.IsChecked = true;
            }
            else
            {
                // An empty suffix means nothing was saved yet, and that selects no suffix.
                if (Common.Suffix != "")
                {
                    if (Common.Suffix.ToLower() == "none")
                    {
                        radNoSuffix.IsChecked = true;
                    }
                    else if (Common.Suffix.ToLower() == "_edit")
                    {
                        radEditSuffix.IsChecked = true;
                    }
                    else if (Common.Suffix.ToLower() == "_watermarked")
                    {
                        radWatermarkedSuffix.IsChecked = true;
                    }
                    else
                    {
                        radCustomSuffix.IsChecked = true;
                        txtCustomSuffix.Text = Common.Suffix;
                    }
                }
                else
                {
                    radNoSuffix.IsChecked = true;
                }


                //OutputPassStart
                if (Common.OutputPath != "")
                {
                    // Preserving folder structure is shown off for the source-folder case, since
                    // relative subfolders apply only to a custom output path.
                    if (Common.OutputPath == "OriginalFolder")
                    {
                        radPathSource.IsChecked = true;
                        chkPreserveFolderStructure.IsChecked = false;
                    }
                    else
                    {
                        radPathCustom.IsChecked = true;
                        txtPath.Text = Common.OutputPath;
                        chkPreserveFolderStructure.IsChecked = Common.PreserveFolderStructure;
                    }
                }
            }

            //NumberOfCopiesStart
            foreach (ComboBoxItem item in cmbCopies.Items)
            {
                // Copies are matched by Tag text; with no match the combo keeps its default.
                if (item.Tag.ToString() == Common.NumberOfCopies.ToString())
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Writes every setting back to Common. Choosing overwrite leaves Suffix, OutputPath and
        /// PreserveFolderStructure as they were.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (radOverwrite.IsChecked == true)
            {
                Common.Overwrite = true;
            }
            else
            {
                Common.Overwrite = false;
                if (radCustomSuffix.IsChecked == true)
                {
                    Common.Suffix = txtCustomSuffix.Text;
                }
                else if (radEditSuffix.IsChecked == true)
                {
                    Common.Suffix = "_edit";
                }
                else if (radWatermarkedSuffix.IsChecked == true)
                {
                    Common.Suffix = "_watermarked";
                }
                else if (radNoSuffix.IsChecked == true)
                {
                    Common.Suffix = "None";
                }
                else
                {
                    // With no suffix button checked, the suffix falls back to _edit.
                    Common.Suffix = "_edit";
                }

                if (radPathCustom.IsChecked == true)
                {
                    // An empty custom path falls back to the source folder.
                    if (txtPath.Text != "")
                    {
                        Common.OutputPath = txtPath.Text;
                        Common.PreserveFolderStructure = chkPreserveFolderStructure.IsChecked.Value;
                    }
                    else
                    {
                        Common.OutputPath = "OriginalFolder";
                    }
                }
                else
                {
                    Common.OutputPath = "OriginalFolder";
                }
            }

            //OutputFormat
            if (cmbFormat.SelectedIndex > 0)
            {
                // Index 0 is the same-as-source entry. Any other item's text, e.g. MP4, is stored
                // and later lowercased into the output extension.
                Common.OutputFormat = ((ComboBoxItem)cmbFormat.SelectedItem).Content.ToString();
            }
            else
            {
                Common.OutputFormat = "Same as source";
            }

            //OutputSize
            Common.OutputSize = -1;
            // OutputSize was reset to -1 just above, so keeping the original size, or a custom
            // size that does not parse, leaves it at -1. The preset buttons hold their megabyte
            // figures in Tag.
            if (radSize25.IsChecked == true)
            {
                Common.OutputSize = int.Parse(radSize25.Tag.ToString());
            }
            else if (radSize50.IsChecked == true)
            {
                Common.OutputSize = int.Parse(radSize50.Tag.ToString());
            }
            else if (radSize100.IsChecked == true)
            {
                Common.OutputSize = int.Parse(radSize100.Tag.ToString());
            }
            else if (radSizeCustom.IsChecked == true)
            {
                int i;
                if (int.TryParse(txtCustomSize.Text, out i))
                {
                    Common.OutputSize = i;
                }
            }

            //OutputWH
            Common.OutputWidth = int.Parse(((ComboBoxItem)cmbSize.SelectedItem).Tag.ToString());

            //VBitrate
            Common.VBitrate = -1;
            // Video bitrate in kb/s, or -1 for the source's own; the worker multiplies it by 1000.
            if (radV1000.IsChecked == true)
            {
                Common.VBitrate = int.Parse(radV1000.Tag.ToString());
            }
            else if (radV2000.IsChecked == true)
            {
                Common.VBitrate = int.Parse(radV2000.Tag.ToString());
            }
            else if (radVCustom.IsChecked == true)
            {
                int i;
                if (int.TryParse(txtVCustom.Text, out i))
                {
                    Common.VBitrate = i;
                }
            }

            //ABitrate
            Common.ABitrate = -1;
            // Removing audio wins over any bitrate, and ABitrate stays -1, so the worker emits
            // -an.
            Common.RemoveAudio = false;
            if (radRemoveAudio.IsChecked == true)
            {
                Common.RemoveAudio = true;
            }
            else if (radA96.IsChecked == true)
            {
                Common.ABitrate = int.Parse(radA96.Tag.ToString());
            }
            else if (radA128.IsChecked == true)
            {
                Common.ABitrate = int.Parse(radA128.Tag.ToString());
            }
            else if (radACustom.IsChecked == true)
            {
                int i;
                if (int.TryParse(txtACustom.Text, out i))
                {
                    Common.ABitrate = i;
                }
            }


            //NumberOfCopies
            if (!int.TryParse(((ComboBoxItem)cmbCopies.SelectedItem).Tag.ToString(), out Common.NumberOfCopies))
            {
                // TryParse writes 0 into the field on failure, so it is reset to one copy.
                Common.NumberOfCopies = 1;
            }

            this.DialogResult = true;
            Close();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();

            // Only paths longer than three characters seed the browser, so a bare drive root or an
            // empty box is not passed in.
            if (txtPath.Text.Length > 3)
            {
                fbd.SelectedPath = txtPath.Text;
            }

            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtPath.Text = fbd.SelectedPath;
            }
            fbd.Dispose();
        }

        private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Refuses any typed text that contains a non-digit, so the numeric boxes accept only
            // whole numbers.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void chkRemoveAudio_Checked(object sender, RoutedEventArgs e)
        {
            // The audio bitrate choices are disabled while removing audio is checked.
            stpAudioBitrate.IsEnabled = !(radRemoveAudio.IsChecked == true);
        }
    }
}
