/*
 * Applies an update that has already been unpacked into a temp folder. On window load it reads one
 * command-line argument holding a target directory between [dir] markers and a URL between [url]
 * markers, then runs the pipeline on a worker thread. The pipeline stops the service named by
 * ServiceName, aborts if any process named TalvoTia is still running, and copies the unpacked
 * files into the target directory. All window changes from the worker go through
 * Dispatcher.Invoke. On success the Done button is enabled, and clicking it starts the service and
 * launches the main executable; most failures attempt that restart without arguments before
 * closing.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace TalvoTiaUpdater
{
    public partial class UpdaterMainWindow : Window
    {
        /// <summary>
        /// These are set once in the Loaded handler before the pipeline starts; the pipeline reads
        /// them on a worker thread and treats any empty value as a fatal configuration error.
        /// </summary>
        private string? _targetDir;
        private string? _downloadUrl;
        private string? _tempDir;
        private const string ServiceName = "TalvoTiaService";

        public UpdaterMainWindow()
        {
            InitializeComponent();
            Loaded += UpdaterMainWindow_Loaded;
        }

        /// <summary>
        /// Appends a timestamped line to a log beside the executable; any failure, such as a
        /// read-only folder, is swallowed so logging can never interrupt the update.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater_debug.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Awaiting Task.Run keeps the UI thread free, so the progress updates the pipeline
        /// dispatches back can be rendered while it works.
        /// </summary>
        private async void UpdaterMainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LogToFile("Updater launched. Analyzing command line arguments...");
            
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so the payload is args[1]; any further arguments are
            // ignored.
            if (args.Length < 2)
            {
                TextStatus.Text = "Error: Launched without target parameters.";
                TextStatus.Foreground = System.Windows.Media.Brushes.Red;
                LogToFile("ERROR: Launched without target parameters.");
                return;
            }

            string payload = args[1];
            // The lazy group takes the text between the first pair of markers, e.g.
            // "[dir]C:\App[dir][url]x[url]" yields "C:\App" and "x"; the two parts may come in
            // either order, and a missing closing marker fails the match.
            var dirMatch = Regex.Match(payload, @"\[dir\](.*?)\[dir\]");
            var urlMatch = Regex.Match(payload, @"\[url\](.*?)\[url\]");

            if (!dirMatch.Success || !urlMatch.Success)
            {
                TextStatus.Text = "Error: Invalid argument payload structure.";
                TextStatus.Foreground = System.Windows.Media.Brushes.Red;
                LogToFile("ERROR: Invalid argument payload structure.");
                return;
            }

            _targetDir = dirMatch.Groups[1].Value;
            _downloadUrl = urlMatch.Groups[1].Value;
            // The pipeline never creates or fills this folder; it only reads its "unpacked"
            // subfolder, which must already hold the new files.
            _tempDir = Path.Combine(Path.GetTempPath(), "TalvoTiaUpdateContour");

            LogToFile("Target directory parsed: " + _targetDir);
            await Task.Run(() => ExecuteUpdatePipeline());
        }

        private void ExecuteUpdatePipeline()
        {
            try
            {
                if (string.IsNullOrEmpty(_tempDir) || string.IsNullOrEmpty(_downloadUrl) || string.IsNullOrEmpty(_targetDir))
                {
                    UpdateUi("Critical Error: Empty configuration parameters.", 0);
                    LogToFile("ERROR: Empty configuration parameters inside pipeline.");
                    return;
                }

                // --- 1. СТОП СЛУЖБЫ ---
                UpdateUi("Stopping TalvoTia Service...", 5);
                try
                {
                    // Stop is requested only when the service is neither stopped nor stopping;
                    // WaitForStatus throws once 15 seconds pass without reaching Stopped, and that
                    // lands in the catch below.
                    using (var service = new ServiceController(ServiceName))
                    {
                        if (service.Status != ServiceControllerStatus.Stopped && 
                            service.Status != ServiceControllerStatus.StopPending)
                        {
                            service.Stop();
                        }
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                    LogToFile("TalvoTia Service stopped successfully.");
                }
                catch (Exception ex)
                {
                    LogToFile("ERROR stopping service: " + ex.Message);
                    // Close must run on the UI thread; this path returns without attempting a
                    // restart, unlike the later failures.
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Failed to stop the active TalvoTia service. The update cannot proceed.",
                                        "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                    });
                    return;
                }

                // --- 2. ПРОВЕРКА UI ---
                UpdateUi("Checking for active UI TalvoTia.exe process...", 8);
                // The one-second pause gives a closing UI process a moment to exit before the
                // check; the name is matched without the .exe extension, and any match aborts the
                // update.
                System.Threading.Thread.Sleep(1000);
                bool hasActiveProcesses = Process.GetProcessesByName("TalvoTia").Any();
                if (hasActiveProcesses)
                {
                    LogToFile("ERROR: UI process is still alive. Aborting update.");
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("UI process did not close as expected. Update aborted. Please close TalvoTia manually and try again.",
                                        "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        // This runs inside the Invoke lambda, so the restart, including its wait
                        // of up to 15 seconds for the service, blocks the UI thread.
                        TryRestartMainApplication();
                        Close();
                    });
                    return; 
                }

                var unpackedPath = Path.Combine(_tempDir, "unpacked");
                UpdateUi("Verifying extracted components...", 40);

                // An absent or empty unpacked folder throws, sending control to the outer catch,
                // which reports the error and attempts a restart.
                if (!Directory.Exists(unpackedPath) || !Directory.GetFiles(unpackedPath, "*.*", SearchOption.AllDirectories).Any())
                {
                    throw new DirectoryNotFoundException($"Pre-extracted update components not found at: '{unpackedPath}'. Please restart update from UI.");
                }

                UpdateUi("Applying system updates...", 90);

                var extractedFiles = Directory.GetFiles(unpackedPath, "*.*", SearchOption.AllDirectories);

                // Files keep their relative layout, e.g. unpacked\lib\a.dll is copied to the
                // target's lib\a.dll.
                foreach (var sourceFile in extractedFiles)
                {
                    string relativePath = Path.GetRelativePath(unpackedPath, sourceFile);
                    string targetFile = Path.Combine(_targetDir, relativePath);

                    string fileName = Path.GetFileName(sourceFile);

                    // Files named like the updater's own outputs are skipped wherever they sit in
                    // the tree, compared case-insensitively.
                    if (fileName.Equals("TalvoTiaUpdater.exe", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("TalvoTiaUpdater.dll", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("TalvoTiaUpdater.deps.json", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("TalvoTiaUpdater.runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                        continue; 

                    string? targetDirectoryPath = Path.GetDirectoryName(targetFile);
                    // Missing subdirectories in the target are created before the copy, since
                    // File.Copy does not create them.
                    if (!string.IsNullOrEmpty(targetDirectoryPath) && !Directory.Exists(targetDirectoryPath))
                    {
                        Directory.CreateDirectory(targetDirectoryPath);
                    }

                    try
                    {
                        // The first failed copy stops the loop; files already copied stay
                        // replaced, so the target can be left with a mix of old and new files.
                        File.Copy(sourceFile, targetFile, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"ERROR copying file {relativePath}: {ex.Message}");
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show($"Failed to apply update file:\n{relativePath}\n\nReason: {ex.Message}\n\nCitadel Firewall will attempt to restart.",
                                            "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            TryRestartMainApplication(); 
                            Close();
                        });
                        return;
                    }
                }

                LogToFile("Files extraction and replacement completed successfully.");

                // Success does not restart the service; that waits until the user presses Done.
                Dispatcher.Invoke(() =>
                {
                    TextStatus.Text = "TalvoTia updated successfully!";
                    ProgressUpdate.Value = 100;
                    ButtonDone.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                // This catches the missing-folder exception above and any other unexpected error
                // in the pipeline.
                LogToFile("CRITICAL EXCEPTION in pipeline: " + ex.Message);
                Dispatcher.Invoke(() =>
                {
                    TextStatus.Text = "Error: Could not download the update.";
                    TextStatus.Foreground = System.Windows.Media.Brushes.Red;
                    MessageBox.Show("Critical update error:\n" + ex.Message + "\n\nCitadel Firewall will be restarted automatically.", "Update Center",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    TryRestartMainApplication();
                    Close();
                });
            }
        }

        /// <summary>
        /// Returns true only when the service reached Running and the main executable was started;
        /// it returns false if the service fails to start (before any launch attempt), the target
        /// directory is empty, the executable is missing, or Process.Start throws.
        /// </summary>
        private bool StartServiceAndLaunchUi(string uiArguments)
        {
            LogToFile($"StartServiceAndLaunchUi called with arguments: '{uiArguments}'");
            UpdateUi("Starting TalvoTia Service...", 95);
            
            try
            {
                // This mirrors the stop logic: Start is called only when the service is neither
                // running nor starting, and a 15-second wait timeout throws into the catch.
                using (var service = new ServiceController(ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Running && 
                        service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
                LogToFile("TalvoTia Service started successfully.");
            }
            catch (Exception ex)
            {
                LogToFile("ERROR starting service on exit: " + ex.Message);
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Failed to start the TalvoTia service. The update process cannot continue.",
                                    "Critical Service Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return false;
            }

            // 3. Запуск UI
            try
            {
                if (!string.IsNullOrEmpty(_targetDir))
                {
                    var mainApp = Path.Combine(_targetDir, "TalvoTia.exe");
                    if (File.Exists(mainApp))
                    {
                        LogToFile($"Executing Process.Start. Path: '{mainApp}', Args: '{uiArguments}'");
                        // With UseShellExecute off, the executable is started directly and
                        // receives the arguments as given.
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = mainApp,
                            Arguments = uiArguments,
                            UseShellExecute = false,
                            CreateNoWindow = false
                        };
                        Process.Start(psi);
                        LogToFile("Process.Start executed successfully.");
                        return true;
                    }
                    else
                    {
                        LogToFile("ERROR: Main app file not found at: '" + mainApp + "'");
                    }
                }
            }
            catch (Exception uiEx)
            {
                LogToFile("ERROR launching UI process: " + uiEx.Message);
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Failed to launch TalvoTia UI: " + uiEx.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }

            return false;
        }

        /// <summary>
        /// This runs on the UI thread; if starting fails, the window stays open, so the user can
        /// press Done again.
        /// </summary>
        private void ButtonDone_Click(object sender, RoutedEventArgs e)
        {
            LogToFile("Button 'Done' clicked by user.");
            if (StartServiceAndLaunchUi("--afterupdate"))
            {
                LogToFile("UI launched with --afterupdate. Closing updater window.");
                Close();
            }
        }

        /// <summary>
        /// Launches without arguments as a fallback; the result is ignored and callers close the
        /// window regardless.
        /// </summary>
        private void TryRestartMainApplication()
        {
            LogToFile("TryRestartMainApplication triggered (Fallback mode).");
            StartServiceAndLaunchUi("");
        }

        /// <summary>
        /// Invoke is synchronous, so the pipeline waits for each update to apply; when called from
        /// the UI thread it runs inline.
        /// </summary>
        private void UpdateUi(string statusText, double progressValue)
        {
            Dispatcher.Invoke(() =>
            {
                TextStatus.Text = statusText;
                ProgressUpdate.Value = progressValue;
            });
        }
    }
}
