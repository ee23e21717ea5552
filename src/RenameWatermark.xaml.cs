/*
 * Asks for a new name for a saved watermark. The caller prefills txtName and reads it back after a
 * true result, which OK gives only for non-blank text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for RenameWatermark.xaml
    /// </summary>
    public partial class RenameWatermark : Window
    {
        public RenameWatermark()
        {
            InitializeComponent();
            txtName.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (txtName.Text.Trim() != "")
            {
                this.DialogResult = true;
                Close();
            }
        }
    }
}
