/*
 * Shows an allow-or-block prompt for one process: the constructor fills the process and path text
 * and tries to load the file's icon, and the two button handlers record the choice in UserDecision
 * and close the dialog through DialogResult. The caller reads UserDecision afterwards.
 */
using System;
using System.IO;
using System.Windows;

namespace RalleLor
{
    public partial class PromptWindow : Window
    {
        /// <summary>
        /// Starts as BLOCK, so closing the prompt without pressing either button leaves the
        /// decision at BLOCK.
        /// </summary>
        public string UserDecision { get; private set; } = "BLOCK";

        /// <summary>
        /// The appName and publisher arguments are accepted but never shown or stored.
        /// </summary>
        public PromptWindow(string process, string appName, string publisher, string fullPath = "")
        {
            InitializeComponent();
            TxtProcess.Text = process;
            TxtPath.Text = fullPath; // Виводимо реальний шлях до файлу

            // Встановлюємо іконку процесу прямо з бінарного файлу
            try
            {
                // Any exception from the icon conversion is swallowed, so the prompt still opens,
                // just without an icon.
                var converter = new AppVisualConverter();
                var icon = converter.Convert(fullPath, typeof(System.Windows.Media.ImageSource), "ICON", System.Globalization.CultureInfo.CurrentCulture) as System.Windows.Media.ImageSource;
                ImgProcessIcon.Source = icon;
            }
            catch { }
        }

        private void LogToFile(string msg)
        {
            try
            {
                // Each line carries local time to the millisecond, e.g. 14:03:07.215
                // [PromptWindow] msg; write failures are ignored.
                string contents = $"{DateTime.Now:HH:mm:ss.fff} [PromptWindow] {msg}";
                File.AppendAllText(@"C:\Majesty_Full_Log.txt", contents + Environment.NewLine);
            }
            catch { }
        }

        private void LogToMainSystem(string msg)
        {
            try
            {
                // Forwards only when the main window is a MainWindow; otherwise the message is
                // dropped.
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.Log("[PromptWindow] " + msg);
                }
            }
            catch { }
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            LogToMainSystem("User clicked ALLOW for process: " + TxtProcess.Text);
            UserDecision = "ALLOW";
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true; Block_Click makes it return false.
            DialogResult = true;
        }

        private void Block_Click(object sender, RoutedEventArgs e)
        {
            LogToMainSystem("User clicked BLOCK for process: " + TxtProcess.Text);
            UserDecision = "BLOCK";
            DialogResult = false;
        }
    }
}
