/*
 * Drives the About window: it shows the version, license state and remaining trial days read from
 * the main window's core config, and offers license activation, update checks and purchase.
 * Activation sends the key, hardware id and email to a web endpoint; on success it asks the core
 * to write a license file and then re-runs the main window's trial check. Update checks and
 * purchases branch on msix_runtime: packaged builds use the Windows Store API, while other builds
 * read a version text file from an update server and hand off to an elevated updater before
 * shutting the app down. A separate pipeline downloads and extracts a ZIP package behind a
 * progress overlay, refreshes the updater's own files and then launches it. The activation,
 * update-check and Store-purchase handlers disable their button while they await.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Services.Store;

namespace RalleLor
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Local version as reported by the core, filled by InitSettingsState.
        /// RunUpdateCheckCoreAsync treats an empty value or "-" as an unknown version and stops.
        /// </summary>
        public string _currentVersionStr = "";
        /// <summary>
        /// A single static client shared by every instance of this window, used for activation, the
        /// version file and package downloads.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private static bool _isUpdateMode = false;
        /// <summary>
        /// Read once, when the type is initialized; an environment variable overrides the built-in
        /// server base, and every update URL is built by appending a path to this value.
        /// </summary>
        private static readonly string UpdateServerUrl = Environment.GetEnvironmentVariable("TALVOTIA_UPDATE_SERVER") ?? "https://download.vendor.example";

        public AboutWindow()
        {
            InitializeComponent();
            // Settings are read on Loaded rather than in the constructor, so the named controls
            // are already laid out when their text and visibility are set.
            Loaded += AboutWindow_Loaded;
        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitSettingsState();
        }

        private void AboutWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Fills the labels from core config keys, falling back to defaults when a key is missing.
        /// Any status other than exactly "PREMIUM" is treated as trial. Also called at the start of
        /// RunUpdateCheckCoreAsync so the version is current even if the window was never shown.
        /// </summary>
        public void InitSettingsState()
        {
            // The cast assumes the application's main window is a MainWindow; any other type would
            // throw InvalidCastException here.
            var mainWin = (MainWindow)Application.Current.MainWindow;
            _currentVersionStr = mainWin.GetConfigFromCore("app_version", "-");
            var licenseStatus = mainWin.GetConfigFromCore("license_status", "TRIAL_VERSION");
            var developer = mainWin.GetConfigFromCore("developer", "-");
            var trialDaysStr = mainWin.GetConfigFromCore("trial_days_left", "0");

            TxtVersion.Text = _currentVersionStr;
            TxtLicense.Text = licenseStatus;
            TxtDeveloper.Text = developer;

            // A premium license hides both the trial/activation block and the expiry banner. No
            // days text is set in this branch.
            if (licenseStatus == "PREMIUM")
            {
                TrialAndActivationControls.Visibility = Visibility.Collapsed;
                BrdExpiredAlert.Visibility = Visibility.Collapsed;
            }
            else
            {
                TrialAndActivationControls.Visibility = Visibility.Visible;
                int dLeft = 0;
                // A value that does not parse as an integer, for example "abc", becomes 0 and is
                // displayed as "0 days left" in green, not as an expired trial.
                if (int.TryParse(trialDaysStr, out int parsed))
                {
                    dLeft = parsed;
                }
                else
                {
                    dLeft = 0;
                }

                // The core reports the error states through sentinel values: -1 for a time
                // inconsistency and -2 for an ended trial. Both show the red banner and open the
                // activation panel directly, without the user pressing the toggle.
                if (dLeft == -1)
                {
                    TxtTrialDays.Text = "Error: Time Inconsistency";
                    TxtTrialDays.Foreground = Brushes.Red;
                    BrdExpiredAlert.Visibility = Visibility.Visible;
                    ActivationPanel.Visibility = Visibility.Visible;
                }
                else if (dLeft == -2)
                {
                    TxtTrialDays.Text = "Trial ended (0 days)";
                    TxtTrialDays.Foreground = Brushes.Red;
                    BrdExpiredAlert.Visibility = Visibility.Visible;
                    ActivationPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // Any other value, including 0 or another negative number such as -5, falls
                    // through here and is shown literally, for example "-5 days left" in green.
                    TxtTrialDays.Text = $"{dLeft} days left";
                    TxtTrialDays.Foreground = Brushes.Green;
                    BrdExpiredAlert.Visibility = Visibility.Collapsed;
                }

                // Packaged builds hide the manual activation toggle, so licensing there goes
                // through BtnBuyLicense_Click and the Store.
                if (mainWin.msix_runtime)
                {
                    BtnShowActivation.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Toggles the activation panel and clears any status text left from an earlier attempt
        /// each time it opens.
        /// </summary>
        private void BtnShowActivation_Click(object sender, RoutedEventArgs e)
        {
            if (ActivationPanel.Visibility == Visibility.Collapsed)
            {
                ActivationPanel.Visibility = Visibility.Visible;
                TxtActivationStatus.Text = "";
            }
            else
            {
                ActivationPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Validates the input, then asks the web endpoint to confirm the key for this machine.
        /// Only a positive server answer leads to the core command that writes the license file.
        /// The button is re-enabled in finally on every path, including the early-exit checks after
        /// it was disabled.
        /// </summary>
        private async void BtnSubmitActivation_Click(object sender, RoutedEventArgs e)
        {
            string userKey = TxtLicenseKeyInput.Text.Trim();
            string email = TxtEmailInput.Text.Trim();

            if (string.IsNullOrEmpty(userKey))
            {
                TxtActivationStatus.Text = "Enter Activation Key";
                TxtActivationStatus.Foreground = Brushes.Orange;
                return;
            }
            if (string.IsNullOrEmpty(email))
            {
                TxtActivationStatus.Text = "Enter Activation Email";
                TxtActivationStatus.Foreground = Brushes.Orange;
                return;
            }
            // The key is later embedded in the pipe-delimited core command
            // "CMD|create_license_file|key|hwid". A '|' in the key would shift those fields, so
            // such keys are rejected locally with the same message the server path uses.
            if (userKey.Contains('|'))
            {
                TxtActivationStatus.Text = "Invalid or expired key!";
                TxtActivationStatus.Foreground = Brushes.Red;
                return;
            }

            BtnSubmitActivation.IsEnabled = false;
            TxtActivationStatus.Text = "Verifying key on server...";
            TxtActivationStatus.Foreground = Brushes.Blue;
            MainWindow.Instance.Log("UI: check entered key on Orbis Labs Server");

            try
            {
                // The same hardware id is sent to the server and passed to the core. The server
                // check and the local license file therefore refer to one machine identity.
                string real_instanceId = MainWindow.Instance.GetLocalHardwareId();

                // Each query value is escaped with Uri.EscapeDataString, so characters such as '&'
                // or '+' in an email address cannot break the query string.
                string url = $"https://app.vendor.example/keyactivation" +
                             $"?key={Uri.EscapeDataString(userKey)}&hwid={Uri.EscapeDataString(real_instanceId)}&email={Uri.EscapeDataString(email)}";
                
                MainWindow.Instance.Log("UI: sending GetAsync to Cloudflare Worker");
                // The HTTP status is never checked. An error response is still read and parsed, so
                // a JSON body with an Error field from a rejected key reaches the message shown
                // below.
                var response = await _httpClient.GetAsync(url);
                string jsonStr = await response.Content.ReadAsStringAsync();
                // An empty or non-JSON body throws JsonException, which the first catch handles. A
                // literal "null" body yields null, which falls into the generic invalid-key
                // message.
                CitadelActivationResult? result = JsonSerializer.Deserialize<CitadelActivationResult>(jsonStr);

                if (result != null && result.OperationResult)
                {
                    MainWindow.Instance.Log("UI: Orbis Labs Server responded - activated");
                    string dllHardwareId = real_instanceId;

                    // SendCmd returns whether the core accepted the command. On success the window
                    // closes first, and TrialCheck runs afterwards without being awaited, so the
                    // main window refreshes its license state.
                    bool success = MainWindow.Instance.SendCmd($"CMD|create_license_file|{userKey}|{dllHardwareId}");
                    if (success)
                    {
                        MessageBox.Show("TalvoTia license activated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                        MainWindow.Instance.TrialCheck();
                    }
                    else
                    {
                        MessageBox.Show("Critical Firewall Error: Failed to create license file. Please restart the application or run it as Administrator.", "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        MainWindow.Instance.Log("UI ERROR: Failed to create license file via core command.");
                        BtnSubmitActivation.IsEnabled = true;
                    }
                }
                else
                {
                    // The server's own Error text is preferred when present. Otherwise the generic
                    // message matches the one used for keys containing '|'.
                    TxtActivationStatus.Foreground = Brushes.Red;
                    if (result != null && !string.IsNullOrEmpty(result.Error))
                    {
                        TxtActivationStatus.Text = result.Error;
                    }
                    else
                    {
                        TxtActivationStatus.Text = "Invalid or expired key!";
                    }
                }
            }
            catch (JsonException jsonEx)
            {
                // JsonException is listed before Exception, so parse failures are logged and shown
                // inline. Transport failures such as DNS or TLS errors reach the next catch and
                // open a dialog.
                MainWindow.Instance.Log("UI ERROR: Failed to parse server response. Details: " + jsonEx.Message);
                TxtActivationStatus.Text = "Server response error! Try again later.";
                TxtActivationStatus.Foreground = Brushes.Red;
            }
            catch (Exception ex)
            {
                TxtActivationStatus.Text = "Activation server unavailable!";
                TxtActivationStatus.Foreground = Brushes.Red;
                MessageBox.Show("Failed to connect to the Orbis Labs license server.\nDetails: " + ex.Message, "Network Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnSubmitActivation.IsEnabled = true;
            }
        }

        /// <summary>
        /// Packaged builds ask the Store for updates and return early. Other builds delegate to
        /// RunUpdateCheckCoreAsync in interactive mode. Each path re-enables the button in its own
        /// finally.
        /// </summary>
        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckUpdates.IsEnabled = false;
            
            var mainWin = (MainWindow)Application.Current.MainWindow;
            if (mainWin.msix_runtime)
            {
                try
                {
                    var context = StoreContext.GetDefault();
                    // The returned collection holds pending updates for the app and its optional
                    // packages. Only the first entry's version is shown, but the whole collection
                    // is passed to the install request.
                    var updates = await context.GetAppAndOptionalStorePackageUpdatesAsync();
                    if (updates.Count > 0)
                    {
                        var pkg = updates[0].Package;
                        var ver = pkg.Id.Version;
                        string newVersionStr = $"{ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
                        var res = MessageBox.Show($"A new version of Citadel is available: v{newVersionStr}.\nWould you like to install the update now?", "Citadel Update", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (res == MessageBoxResult.Yes)
                        {
                            // Download and install are delegated to the Store. Its returned status
                            // is awaited but not inspected.
                            await context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
                        }
                    }
                    else
                    {
                        MessageBox.Show("You are running the latest version of Citadel.", "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to check for updates. Windows Update services might be disabled or blocked.\n\nDetails: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    BtnCheckUpdates.IsEnabled = true;
                }
                // This return keeps packaged builds away from the server-based check below.
                return;
            }

            try
            {
                // The bool result is ignored here. In non-silent mode every outcome is already
                // reported to the user by a message box.
                await RunUpdateCheckCoreAsync(false);
            }
            finally
            {
                BtnCheckUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns false for a server error status, an unknown local version or any exception, and
        /// true otherwise. True covers being up to date, declining the update, and a failed
        /// network-access request. With isSilent set, only the update prompt and the failed-access
        /// message still appear; the other dialogs are suppressed and only logged.
        /// </summary>
        public async Task<bool> RunUpdateCheckCoreAsync(bool isSilent)
        {
            // Refreshes _currentVersionStr from the core, so the comparison below uses the live
            // value and not one read when the window loaded.
            InitSettingsState();

            // The tick count makes each request URL unique, so a cache between the app and the
            // server cannot return an old version file.
            string ticks = DateTime.Now.Ticks.ToString();
            string versionFileUrl = $"{UpdateServerUrl}/latest_version.txt?{ticks}";
            MainWindow.Instance.Log(versionFileUrl); // debug

            if (!isSilent)
            {
                MainWindow.Instance.Log($"USER ACTION: Manual update check requested: {versionFileUrl}");
            }
            else
            {
                MainWindow.Instance.Log($"UI Silent Action: update check requested: {versionFileUrl}");
            }

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(versionFileUrl);

                // A non-success status is handled before the body is read, so an error page is
                // never parsed as a version.
                if (!response.IsSuccessStatusCode)
                {
                    MainWindow.Instance.Log($"UPDATE CHECK: Server returned error status {response.StatusCode}");
                    if (!isSilent)
                    {
                        MessageBox.Show("The update server returned an error: " + response.StatusCode.ToString(), "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return false;
                }

                // Trim removes a trailing newline or spaces that would otherwise make the Version
                // constructor reject the text.
                string serverVersionStr = (await response.Content.ReadAsStringAsync()).Trim();

                // "-" is the default InitSettingsState uses when the core does not report
                // app_version.
                if (string.IsNullOrEmpty(_currentVersionStr) || _currentVersionStr == "-")
                {
                    MainWindow.Instance.Log("UPDATE CHECK ERROR: Local app_version is missing or '-'");
                    if (!isSilent)
                    {
                        MessageBox.Show("Could not determine the current local version of TalvoTia. Please check if the background service is running.", "Update Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return false;
                }

                // Both strings must have two to four numeric parts. A malformed value throws
                // inside the Version constructor and is reported by the outer catch like a
                // connection failure.
                Version localVersion = new Version(_currentVersionStr);
                Version serverVersion = new Version(serverVersionStr);

                // Version compares each part numerically, so a server value of 1.2.10 counts as
                // newer than a local 1.2.9, unlike a string comparison. Equal versions, or a
                // server version that is older, go to the up-to-date branch.
                if (serverVersion > localVersion)
                {
                    MainWindow.Instance.Log($"UPDATE CHECK: New version available! Local: {localVersion}, Server: {serverVersion}");

                    MessageBoxResult result = MessageBoxResult.No;
                    // Dispatcher.Invoke runs the prompt on the window's thread and blocks until it
                    // returns. The captured result is therefore set before it is tested on the
                    // next line.
                    Dispatcher.Invoke(() =>
                    {
                        result = MessageBox.Show(
                            $"A new version of TalvoTia is available: {serverVersionStr}.\n" +
                            $"Your current version: {_currentVersionStr}.\n\n" +
                            $"*Note: The installation will prompt for Administrator privileges.\n\n" +
                            $"Would you like to download the update and restart the application?",
                            "Update found",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);
                    });

                    // Declining the prompt leaves the app running, and the method still returns
                    // true.
                    if (result == MessageBoxResult.Yes)
                    {
                        // The updater is expected in the application's base directory, next to the
                        // main executable.
                        string updaterExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AltaVo.exe");

                        // Результат: ["OK"] або ["ERROR"]
                        var moveResult = MainWindow.Instance.ExecuteRawCommand($"CMD|MOVE_TO_ALLOWED_NODB|{updaterExePath}");
                        // A null or empty reply from the core is treated as "ERROR", so the
                        // updater is launched only on an explicit "OK".
                        string resultStr = (moveResult != null && moveResult.Count > 0 ? moveResult[0] : "ERROR").Trim();

                        if (resultStr == "OK")
                        {
                            // UseShellExecute is required for the "runas" verb, which requests
                            // elevation. If the elevation prompt is declined, Process.Start
                            // throws, and the outer catch reports it.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = updaterExePath,
                                Verb = "runas",
                                UseShellExecute = true
                            });

                            // The app exits right after starting the updater, which has no
                            // arguments in this path.
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            // This message reports that the core did not grant network access to
                            // the updater; no update takes place.
                            MessageBox.Show("Failed to establish temporary network access for CitadelUpdater.", "TalvoTia");
                        }

                    }
                }
                else
                {
                    MainWindow.Instance.Log($"UPDATE CHECK: System is up to date (Version: {localVersion})");
                    if (!isSilent)
                    {
                        MessageBox.Show("You have the latest version of TalvoTia installed.", "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the check lands here, including HTTP failures, version parse
                // errors and launch errors. Each is logged, shown only when not silent, and
                // returns false.
                MainWindow.Instance.Log($"UPDATE CHECK EXCEPTION: Network unreachable. Details: {ex.Message}");
                if (!isSilent)
                {
                    MessageBox.Show("Failed to connect to the update server:\n" + ex.Message, "Network Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows the overlay, downloads the package into a fresh temp folder, extracts it,
        /// refreshes the updater's files in the base directory and hands off to
        /// LaunchUpdaterAndShutdown. The progress bar moves through fixed stages: 10, 10 to 70
        /// while downloading, then 75, 85 and 95. Any failure resets the bar to 0, reports the
        /// error and hides the overlay.
        /// </summary>
        private async Task ExecuteUiUpdatePipelineAsync(string downloadUrl)
        {
            try
            {
                // The overlay is shown through the dispatcher, like the other UI updates in this
                // pipeline.
                Dispatcher.Invoke(() =>
                {
                    if (UpdateOverlay != null) UpdateOverlay.Visibility = Visibility.Visible;
                });

                // 1. Create temporary working directory in System Temp
                string tempPath = Path.Combine(Path.GetTempPath(), "TalvoTiaUpdateContour");
                // Deleting and recreating the folder ensures no files from an earlier attempt are
                // mixed into this extraction. A locked leftover file makes Delete throw, which
                // ends in the catch.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
                Directory.CreateDirectory(tempPath);

                string zipPath = Path.Combine(tempPath, "package.zip");
                string extractPath = Path.Combine(tempPath, "unpacked");
                // The ZIP file and the unpack folder live side by side inside the temp folder.
                Directory.CreateDirectory(extractPath);

                // 2. Asynchronous download of latest.zip with progress reporting
                string setupUrl = downloadUrl + "?" + DateTime.Now.Ticks.ToString();
                MainWindow.Instance.Log($"UI UPDATE: Starting download package from {setupUrl}");
                UpdateUpdateUi("Downloading updates... 0%", 10);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in 8 KB chunks instead of being buffered in memory, and
                // progress can be reported as it goes.
                using (HttpResponseMessage response = await _httpClient.GetAsync(setupUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"Server responded with HTTP {(int)response.StatusCode}");
                    }

                    // Content-Length may be absent, for example with chunked transfer. In that
                    // case the file is still written but the bar stays at 10% until extraction.
                    long? totalBytes = response.Content.Headers.ContentLength;

                    using (Stream downloadStream = await response.Content.ReadAsStreamAsync())
                    using (FileStream fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] buffer = new byte[8192];
                        long totalReadBytes = 0;
                        int readBytes;

                        // ReadAsync returns 0 only at the end of the stream. Each chunk is written
                        // before the next read, so the buffer can be reused.
                        while ((readBytes = await downloadStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, readBytes);
                            totalReadBytes += readBytes;

                            // Download progress is scaled into the 10 to 70 band: halfway, percent
                            // = 50, gives 10 + 50 * 0.6 = 40, and a finished download gives 10 +
                            // 60 = 70.
                            if (totalBytes.HasValue)
                            {
                                // Map download completion (0-100%) to total pipeline progress bar range (10% to 70%)
                                double percent = ((double)totalReadBytes / totalBytes.Value) * 100;
                                UpdateUpdateUi($"Downloading updates... {(int)percent}%", 10 + (percent * 0.6));
                            }
                        }
                    }
                }

                // 3. Unpack archive components
                MainWindow.Instance.Log("UI UPDATE: Extracting download package...");
                UpdateUpdateUi("Extracting components...", 75);

                // Extraction runs on a pool thread so the UI stays responsive. The overwrite flag
                // lets entries replace files that already exist in the unpack folder.
                await Task.Run(() =>
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractPath, true);
                });

                // --- SELF-UPDATE PREPARATION OF CITADEL UPDATER CORE ---
                string updaterInArchive = Path.Combine(extractPath, "TalvoTiaUpdater.exe");
                // The updater's files are refreshed from the package before launch, so the updater
                // that runs is the copy that shipped with this package.
                if (File.Exists(updaterInArchive))
                {
                    MainWindow.Instance.Log("UI UPDATE: New TalvoTiaUpdater.exe found inside archive. Overwriting...");
                    UpdateUpdateUi("Updating update module...", 85);

                    string currentBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string currentUpdaterPath = Path.Combine(currentBaseDir, "TalvoTiaUpdater.exe");

                    try
                    {
                        File.Copy(updaterInArchive, currentUpdaterPath, true);

                        // The companion files are copied only when present in the package; any
                        // that are missing keep their current copies.
                        string[] updaterAssociatedFiles = { "TalvoTiaUpdater.dll", "TalvoTiaUpdater.deps.json", "TalvoTiaUpdater.runtimeconfig.json" };
                        foreach (var fileName in updaterAssociatedFiles)
                        {
                            string srcPath = Path.Combine(extractPath, fileName);
                            string destPath = Path.Combine(currentBaseDir, fileName);
                            if (File.Exists(srcPath))
                            {
                                File.Copy(srcPath, destPath, true);
                            }
                        }
                        MainWindow.Instance.Log("UI UPDATE: TalvoTiaUpdater.exe updated successfully before launch.");
                    }
                    catch (Exception ex)
                    {
                        // A copy failure is only logged. The pipeline continues and launches
                        // whatever updater is already in the base directory.
                        MainWindow.Instance.Log("UI UPDATE WARNING: Failed to copy TalvoTiaUpdater.exe: " + ex.Message);
                    }
                }
                else
                {
                    MainWindow.Instance.Log("UI UPDATE: TalvoTiaUpdater.exe not found in archive. Skipping self-update.");
                }

                // 4. Payload is ready. Preparing elevation and kill hand-off.
                UpdateUpdateUi("Launching updater...", 95);
                // Any failure inside LaunchUpdaterAndShutdown is reported there, in its own
                // dialog, and does not reach the catch below.
                LaunchUpdaterAndShutdown(downloadUrl);
            }
            catch (Exception ex)
            {
                // Resets the bar, reports the error and hides the overlay, so the window becomes
                // usable again after a failed download or extraction.
                MainWindow.Instance.Log("UI UPDATE CRITICAL ERROR: " + ex.Message);
                UpdateUpdateUi("Update failed", 0);
                MessageBox.Show("Update processing failed:\n" + ex.Message, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);

                if (UpdateOverlay != null)
                {
                    UpdateOverlay.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Marshals the status text and bar value to the UI thread. Each control is null-checked,
        /// so the call does nothing for a control that is missing from the loaded XAML.
        /// </summary>
        private void UpdateUpdateUi(string statusText, double progressValue)
        {
            Dispatcher.Invoke(() =>
            {
                if (TextStatus != null) TextStatus.Text = statusText;
                if (ProgressUpdate != null) ProgressUpdate.Value = progressValue;
            });
        }

        /// <summary>
        /// Launches the elevated updater with the install folder and package URL, then exits the
        /// app. A missing updater stops here with an error, and the app keeps running.
        /// </summary>
        private void LaunchUpdaterAndShutdown(string downloadUrl)
        {
            try
            {
                string currentBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                string updaterExePath = Path.Combine(currentBaseDir, "TalvoTiaUpdater.exe");

                if (!File.Exists(updaterExePath))
                {
                    MessageBox.Show("Critical error: The TalvoTiaUpdater.exe update module was not found.",
                        "System Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The directory and the URL are each wrapped in paired markers, [dir]...[dir] and
                // [url]...[url], so the updater can split one combined argument. The whole
                // argument is quoted so spaces in the path keep it a single command-line argument.
                string safeArgument = $"[dir]{currentBaseDir}[dir][url]{downloadUrl}[url]";

                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterExePath,
                    Arguments = "\"" + safeArgument + "\"",
                    Verb = "runas",
                    UseShellExecute = true
                });

                // The app shuts down only after Process.Start returns, so a failed launch leaves
                // it running.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch TalvoTiaUpdater.exe: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Packaged builds buy the app through the Store and return early. Other builds open the
        /// checkout page in the default browser.
        /// </summary>
        private async void BtnBuyLicense_Click(object sender, RoutedEventArgs e)
        {
            var mainWin = (MainWindow)Application.Current.MainWindow;
            if (mainWin.msix_runtime)
            {
                BtnBuyLicense.IsEnabled = false;
                try
                {
                    var context = StoreContext.GetDefault();
                    var productResult = await context.GetStoreProductForCurrentAppAsync();
                    
                    // When ExtendedError is set, the product lookup failed, and the method returns
                    // before using a product; the finally block still re-enables the button.
                    if (productResult.ExtendedError != null)
                    {
                        MessageBox.Show("Failed to get Store info: " + productResult.ExtendedError.Message, "Store Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The purchase targets the StoreId of the current app's own product.
                    var purchaseResult = await context.RequestPurchaseAsync(productResult.Product.StoreId);
                    
                    switch (purchaseResult.Status)
                    {
                        case StorePurchaseStatus.Succeeded:
                            MessageBox.Show("Thank you for your purchase! Premium license activated.", "Store Purchase", MessageBoxButton.OK, MessageBoxImage.Information);
                            // TrialCheck is awaited here, before Close, so the main window's
                            // license state is refreshed before this window goes away.
                            await mainWin.TrialCheck();
                            Close();
                            break;
                        case StorePurchaseStatus.AlreadyPurchased:
                            MessageBox.Show("You already own a license for this app.", "Store Purchase", MessageBoxButton.OK, MessageBoxImage.Information);
                            break;
                        // NotPurchased is treated as a user cancel and shows nothing.
                        case StorePurchaseStatus.NotPurchased:
                            break;
                        case StorePurchaseStatus.NetworkError:
                        case StorePurchaseStatus.ServerError:
                        // Network errors, server errors and any other status share one warning
                        // that shows the status name.
                        default:
                            MessageBox.Show($"Purchase could not be completed. Status: {purchaseResult.Status}", "Store Result", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to initiate Store purchase: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    BtnBuyLicense.IsEnabled = true;
                }
                return;
            }

            try
            {
                string checkoutUrl = $"https://vendor.example";
                // With UseShellExecute, the URL is handed to the shell, which opens it in the
                // default browser; no Store call is involved.
                Process.Start(new ProcessStartInfo
                {
                    FileName = checkoutUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MainWindow.Instance.Log("UI ERROR: Failed to open checkout URL. Details: " + ex.Message);
                MessageBox.Show("Failed to open the purchase page. Please visit our website.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
