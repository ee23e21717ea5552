/*
 * Registers the product. When both the email and key boxes hold non-blank text, the trimmed key is
 * compared with Common.GenerateKey of the trimmed email. On a match both values are written under
 * the application's current-user registry key and the dialog closes with a true result. A mismatch
 * or any exception shows a message and leaves the dialog open, and blank input does nothing. The
 * main window's StartupCheck reads the same two values on the next launch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for Key.xaml
    /// </summary>
    public partial class KeyWindow : Window
    {
        public KeyWindow()
        {
            InitializeComponent();
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (txtEmail.Text.Trim() != "" && txtKey.Text.Trim() != "")
            {
                try
                {
                    // Any exception from key generation lands in the catch below, not in the
                    // caller.
                    if (txtKey.Text.Trim() == Common.GenerateKey(txtEmail.Text.Trim()))
                    {
                        // Both values are trimmed before storing, so StartupCheck compares exactly
                        // what was checked here.
                        Common.SetRegValue(Registry.CurrentUser, "Software\\landaRen\\uMark-Video", "Email", txtEmail.Text.Trim());
                        Common.SetRegValue(Registry.CurrentUser, "Software\\landaRen\\uMark-Video", "Key", txtKey.Text.Trim());
                        MessageBox.Show("Product registered. Please restart uMark for the changes to take effect.", "uMark", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        this.DialogResult = true;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show("The Email/Key combination is not valid.", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                catch
                {
                    MessageBox.Show("An error occured. Pleae try again or contact support.", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
    }
}
