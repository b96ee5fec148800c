/*
 * Edits runtime settings: the constructor hides the update panel under MSIX and shows the core log
 * path, InitSettingsState loads current values, and each checkbox handler sends a SET_PARAM
 * command through MainWindow.ExecuteRawCommand, mirrors the value into MainWindow and logs the
 * outcome. Constructor and handlers both cast the application's main window to MainWindow.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RalleLor
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// File logging lives in this plain object rather than a control, so its value comes only
        /// from InitSettingsState and starts as true.
        /// </summary>
        private readonly FakeCheckbox ChkFileLogging = new FakeCheckbox();

        private class FakeCheckbox { public bool? IsChecked { get; set; } = true; }

        public SettingsWindow()
        {
            InitializeComponent();
            MainWindow main = (MainWindow)Application.Current.MainWindow;

            // Ховаємо панель оновлення, якщо ми працюємо із Біржею (MSIX)
            if (main.msix_runtime)
            {
                PnlAutoUpdate.Visibility = Visibility.Collapsed;
            }

            string logPath = Path.Combine(main.program_data_path, "citadel_core.log");
            TxtLogPath.Text = logPath;
        }

        /// <summary>
        /// If setting ChkAutoUpdate fires its Changed handler before the window is loaded, the
        /// IsLoaded check keeps the initial value from being sent back.
        /// </summary>
        public void InitSettingsState(bool fileLogging, bool showTrayIcon, bool autoUpdate)
        {
            ChkFileLogging.IsChecked = fileLogging;
            ChkAutoUpdate.IsChecked = autoUpdate;

            // Керування видимістю значка в треї та пам'яттю система прапорця
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.CitadelTrayIcon.Visibility = showTrayIcon ? Visibility.Visible : Visibility.Collapsed;
                main.IsTrayIconEnabled = showTrayIcon; // Зберігаємо у пам'яті
            }
        }

        private void ChkAutoUpdate_Changed(object sender, RoutedEventArgs e)
        {
            // Запобігаємо запису в пайп, якщо вікно ще не повністю ініціалізоване або чекбокса не існує
            if (ChkAutoUpdate == null || !this.IsLoaded) return;

            MainWindow main = (MainWindow)Application.Current.MainWindow;
            // Unchecked and the null indeterminate state both map to 0; a checked box sends
            // CMD|SET_PARAM|auto_update_check|1.
            string val = ChkAutoUpdate.IsChecked == true ? "1" : "0";
            var response = main.ExecuteRawCommand($"CMD|SET_PARAM|auto_update_check|{val}");

            // Синхронізуємо статус у MainWindow
            main.IsChkAutoUpdateEnabled = ChkAutoUpdate.IsChecked == true;

            // The MainWindow flag is already updated whatever the reply; the success line needs
            // the first reply line, trimmed, to equal OK, while the UI ACTION line is logged every
            // time.
            if (response != null && response.Count > 0 && response[0].Trim() == "OK")
            {
                main.Log("SYSTEM: Параметр auto_update_check успішно змінено на " + val);
            }
            main.Log("UI ACTION: Автоперевірку оновлень змінено на: " + val);
        }

        private void ChkFileLogging_Changed(object sender, RoutedEventArgs e)
        {
            // Запобігаємо запису в пайп, якщо вікно ще не повністю ініціалізоване
            if (ChkFileLogging == null || !this.IsLoaded) return;

            MainWindow main = (MainWindow)Application.Current.MainWindow;
            string val = ChkFileLogging.IsChecked == true ? "1" : "0";
            var response = main.ExecuteRawCommand($"CMD|SET_PARAM|file_logging|{val}");

            // Синхронізуємо статус логування у MainWindow
            main.IsFileLoggingEnabled = ChkFileLogging.IsChecked == true;

            // Unlike the auto-update handler, nothing is logged when the reply is missing or not
            // OK.
            if (response != null && response.Count > 0 && response[0].Trim() == "OK")
            {
                main.Log("SYSTEM: Параметр file_logging успішно змінено на " + val);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
