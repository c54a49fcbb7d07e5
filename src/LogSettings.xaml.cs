/*
 * Lets the user switch logging on or off and pick a log file, writing both choices into the
 * Settings object passed to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VendconnectTestApp
{
    /// <summary>
    /// Interaction logic for LogSettings.xaml
    /// </summary>
    public partial class LogSettings : Window
    {
        public LogSettings(Settings settings)
        {
            _settings = settings;
            InitializeComponent();
            // The checkbox starts from the current setting, so saving without touching it keeps
            // the value unchanged.
            EnableLoggingCheckbox.IsChecked = _settings.EnableLogging;
        }

        private Settings _settings;

        /// <summary>
        /// Closes without writing the checkbox state. A log file chosen earlier in this window has
        /// already been stored and stays stored.
        /// </summary>
        void CancelSettings_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            _settings.EnableLogging = EnableLoggingCheckbox.IsChecked.Value;
            this.Close();
        }

        /// <summary>
        /// The chosen path is written to the settings as soon as the dialog returns true, before
        /// Save or Cancel is pressed. A dismissed dialog leaves the old name.
        /// </summary>
        private void ChooseLogFileButton_Click(object sender, RoutedEventArgs e)
        {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.FileName = "VendConnectTestAppLog";
                saveFileDialog1.DefaultExt = ".txt";
                saveFileDialog1.Filter = "Text documents (.txt)|*.txt";

                bool? fileNameResult = saveFileDialog1.ShowDialog();
                if (fileNameResult == true)
                {
                    _settings.logFileName = saveFileDialog1.FileName;
                }
        }
    }
}
