/*
 * Runs a one-shot self-update as soon as the window loads. The Loaded handler records the
 * application directory, then one async sequence does the work: it resets a temp folder, downloads
 * a zip package over HTTP, extracts it, copies the updater's files into the application directory,
 * starts that updater with the directory and URL as one quoted argument, and exits. Blocking file
 * work runs in Task.Run, while progress updates resume on the UI thread after each await. Any
 * exception is logged, shown in a message box and ends the process with exit code 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Net.Http;
using System.Threading.Tasks;

namespace AltaVo
{
    public partial class AltaVoWnd : Window
    {
        private string _baseDir;
        /// <summary>
        /// When the environment variable is unset, GetEnvironmentVariable returns null, the pattern
        /// fails and the built-in default URL is used.
        /// </summary>
        private string _downloadUrl = Environment.GetEnvironmentVariable("TALVOTIA_UPDATE_SERVER") is string server ? server + "/update.zip" : "https://download.updates.example/update.zip";

        public AltaVoWnd()
        {
            this.InitializeComponent();
            this.LogToFile("[INIT] Constructor called. ");

            // Work starts on Loaded rather than in the constructor, so the window and its progress
            // controls exist before the first UpdateUi call.
            this.Loaded += Window_Loaded;
        }

        /// <summary>
        /// Each call appends one timestamped line to a log file beside the executable; any I/O
        /// error is swallowed so logging cannot abort the update.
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

        private void UpdateUi(string statusText, double progressValue)
        {
            TextStatus.Text = statusText;
            ProgressUpdate.Value = progressValue;
            TextProgressPercent.Text = $"{Math.Round(progressValue, 0)}%";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogToFile("[EVENT] Window.Loaded triggered. Launching update engine sequence.");
            // Must be set before ExecuteUpdateAsync, which uses it for both the copy destinations
            // and the updater path.
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            await ExecuteUpdateAsync();
        }

        private async Task ExecuteUpdateAsync()
        {
            try
            {
                LogToFile("[STAGE] Starting update execution sequence on UI thread context.");
                UpdateUi("Downloading updates...", 10);

                string tempDir = Path.Combine(Path.GetTempPath(), "TalvoTiaUpdateContour");
                LogToFile($"[IO] Target temporary directory path: {tempDir}");

                // Removing any leftover folder first matters because the two-argument
                // ZipFile.ExtractToDirectory throws if a target file already exists.
                await Task.Run(() =>
                {
                    if (Directory.Exists(tempDir))
                    {
                        LogToFile("[IO] Old temporary directory detected. Cleaning up...");
                        Directory.Delete(tempDir, true);
                    }
                    Directory.CreateDirectory(tempDir);
                });

                string zipPath = Path.Combine(tempDir, "package.zip");
                string extractPath = Path.Combine(tempDir, "unpacked");

                // The tick count makes the request URL differ on every run; this modified URL,
                // query included, is also what gets passed to the updater later.
                string timestamp = DateTime.Now.Ticks.ToString();
                _downloadUrl += "?" + timestamp;

                LogToFile($"[NETWORK] Fetching update package payload from {_downloadUrl}...");
                using (var httpClient = new HttpClient())
                {
                    // The whole package is buffered in memory before it is written to disk; a
                    // non-success HTTP status throws and lands in the catch block.
                    var fileBytes = await httpClient.GetByteArrayAsync(_downloadUrl);
                    LogToFile($"[NETWORK] Successfully downloaded {fileBytes.Length} bytes. Committing dump to disk...");
                    await File.WriteAllBytesAsync(zipPath, fileBytes);
                }

                UpdateUi("Extracting updates...", 50);
                LogToFile("[ZIP] Initiating background archive extraction process...");
                await Task.Run(() =>
                {
                    ZipFile.ExtractToDirectory(zipPath, extractPath);
                });
                LogToFile("[ZIP] Extraction completed successfully.");

                UpdateUi("Copying companion files...", 75);
                LogToFile("[IO] Deploying application binaries and manifests...");

                string[] companionFiles = ["TalvoTiaUpdater.exe", "TalvoTiaUpdater.dll", "TalvoTiaUpdater.runtimeconfig.json"];

                // Only these three names are copied, and each one overwrites any existing file; a
                // name that is missing from the package is skipped without error.
                await Task.Run(() =>
                {
                    foreach (string file in companionFiles)
                    {
                        string sourcePath = Path.Combine(extractPath, file);
                        string destPath = Path.Combine(_baseDir, file);

                        if (File.Exists(sourcePath))
                        {
                            File.Copy(sourcePath, destPath, true);
                        }
                    }
                });

                UpdateUi("Launching updater...", 95);
                string updaterPath = Path.Combine(_baseDir, "TalvoTiaUpdater.exe");
                // The directory and URL are each wrapped in marker pairs, for example
                // "[dir]C:\App\[dir][url]…[url]", and the whole string is then quoted so spaces
                // stay in one argument.
                string args = $"[dir]{_baseDir}[dir][url]{_downloadUrl}[url]";

                LogToFile($"[PROCESS] Handing execution over to core updater binary: {updaterPath}");
                // Process.Start returns without waiting for the updater, so this process can exit
                // right after.
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = "\"" + args + "\"",
                    UseShellExecute = true
                });

                UpdateUi("Done!", 100);
                // The short pause lets "Done!" render before Environment.Exit ends the process.
                await Task.Delay(500);

                LogToFile("[EXIT] Handshake complete. Terminating launcher sub-process. Code 0.");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogToFile($"[CRITICAL ERROR] Execution failed: {ex.Message}");
                LogToFile($"[STACK TRACE] {ex.StackTrace}");

                MessageBox.Show("Update failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 follows the user closing the box, which tells failure apart from the
                // 0 used on success.
                Environment.Exit(1);
            }
        }
    }
}
