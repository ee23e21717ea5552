using System.Windows;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml. StartupCheck shows it before the main window on
    /// every start without a valid key; Continue returns true, and closing it otherwise ends the
    /// program. It only reports the trial state and changes nothing.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();

            // Pro here means the trial, because a valid key never shows this window.
            if (Common.ProgramMode == Common.Mode.Pro)
            {
                txtTrial.Text = string.Format("Trial day {0} of 15. All Pro features are available during the trial.", Common.TrialDay);
            }
            else
            {
                txtTrial.Text = "The trial has ended. The program runs in Free mode: one video at a time, up to 15 minutes long, with up to 2 watermarks, and no saved watermarks.";
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
    }
}
