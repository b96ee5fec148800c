/*
 * Main window of a firewall front end that controls a separate core service over two local named
 * pipes. On first render it makes sure the core Windows service is running. It then starts a
 * background thread that reads DROP events from the inbound pipe and queues them so the UI thread
 * can prompt about each one, and reads settings and license state from the core. Every request
 * goes through ExecuteRawCommand, which opens a new command-pipe connection for each call; SendCmd
 * and GetConfigFromCore wrap it. Allowed and blocked paths live in two bound collections that are
 * only changed on the UI thread, and the license flags set by TrialCheck gate the master switch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;



namespace RalleLor
{
    
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read from the core's file_logging parameter during ContentRendered. LogToFile returns at
        /// once while this is false, so messages logged before that point never reach the ring
        /// file.
        /// </summary>
        public bool IsFileLoggingEnabled { get; set; }
        /// <summary>
        /// Starts true and is overwritten from show_tray_icon at startup. OnClosing reads it to
        /// decide whether the close button only hides the window or shuts the core connection down
        /// and lets the window close.
        /// </summary>
        public bool IsTrayIconEnabled { get; set; } = true;
        public bool IsChkAutoUpdateEnabled { get; set; }

        /// <summary>
        /// Mirrors the core's show_app_info parameter. ApplyAppInfoSetting changes it only after
        /// the core confirms the change, and uses it to roll the menu check mark back when the core
        /// refuses.
        /// </summary>
        public bool IsAppInfoEnabled { get; set; } = true;


        private const AppMode CurrentAppMode = AppMode.PublicRelease;

        private const bool ui_dev_console = false;
        private const bool ui_dev_log_to_ui = false;

        /// <summary>
        /// Set by InitProgramDataPath at the start of ContentRendered. LogToFile builds the log
        /// file path from it, so a file write attempted while it is still null throws inside
        /// LogToFile's catch and is dropped.
        /// </summary>
        public string program_data_path;

        /// <summary>
        /// Assigned in ContentRendered just before TrialCheck runs. It picks the Store-based
        /// license branch in TrialCheck and keeps the startup update check from running.
        /// </summary>
        public bool msix_runtime;

        /// <summary>
        /// Inbound event pipe created by BackgroundPipeListener. ShutdownCore closes it, which ends
        /// the listener's blocking ReadLine.
        /// </summary>
        public NamedPipeClientStream? _pipeClient;

        private Thread _pipeThread;
        /// <summary>
        /// Cleared only by ShutdownCore. Both loops in BackgroundPipeListener test it. After it is
        /// cleared, exceptions from the closed pipe are treated as expected and are not logged.
        /// </summary>
        private bool _isRunning = true;

        /// <summary>
        /// Set true when an event line arrives and false when the read loop fails while still
        /// running.
        /// </summary>
        public bool _isPipeWorking = false;


        /// <summary>
        /// UI copy of the core's master switch. Only SetMasterSwitchState writes it, and
        /// BtnMasterSwitch_Click reads it to choose between sending ON and sending OFF.
        /// </summary>
        private bool _isFirewallActive = true;


        /// <summary>
        /// Static lock that serializes LogToFile writes and updates of the shared ring-buffer index
        /// _csLineIndex.
        /// </summary>
        private static readonly object _fileLock = new object();
        
        private Process _coreProcess;
        

        /// <summary>
        /// Set by ProcessCommandLineArgs from the -afterupdate switch; ContentRendered only logs
        /// it.
        /// </summary>
        public bool afterUpdate = false;
        /// <summary>
        /// Set from -hidetotray or a startup-task activation. ContentRendered closes the window
        /// into the tray only when this is true and the tray icon is enabled.
        /// </summary>
        public bool startHidden = false;

        private const bool ui_image_show = true;

        /// <summary>
        /// Reflects only whether the core verified the premium license file; it does not gate
        /// anything in this class.
        /// </summary>
        public bool g_IsLicenseValid_premium = false;
        /// <summary>
        /// Gates BtnMasterSwitch_Click. It starts true, so the switch works until TrialCheck
        /// finishes and lowers it for an inactive or unverified license.
        /// </summary>
        public bool g_IsLicenseValid = true;
        /// <summary>
        /// Lowered by TrialCheck together with g_IsLicenseValid for inactive licenses and expired
        /// trials.
        /// </summary>
        public bool g_IsLicenseValid_trial = true;
        /// <summary>
        /// Set first thing in the constructor so that helpers such as GetLocalHardwareId can log
        /// through the instance.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// Within this class only LicenseName is written, by TrialCheck from the core's
        /// license_status parameter.
        /// </summary>
        public AppGeneralInfo _AppGeneralInfo;

        public struct AppGeneralInfo
        {
            public bool IsLicenseValid;
            public int DaysLeft;
            public string LicenseName;
            public string HardwareId;
            public DateTime ExpirationDate;
        }

        public class RuleItem
        {
            public int action { get; set; }
            public string exe_path { get; set; } = string.Empty;
        }

        /// <summary>
        /// Snapshot of the Store license copied by TrialCheck. A default instance has IsActive
        /// false, so a null Store license ends up counted as inactive.
        /// </summary>
        public class CitadelLicenseInfo
        {
            public bool IsActive { get; set; }
            public bool IsTrial { get; set; }
            public DateTimeOffset ExpirationDate { get; set; }
        }

        
        /// <summary>
        /// Closed by ShutdownCore. ExecuteRawCommand does not use it and opens its own stream for
        /// every call.
        /// </summary>
        private NamedPipeClientStream? _cmdPipeClient;        
        /// <summary>
        /// Only wires the window up. Service start, pipe listening, settings and licensing all
        /// happen later in MainWindow_ContentRendered.
        /// </summary>
        public MainWindow()
        {
            
            // Assigned before InitializeComponent so that any code reaching MainWindow.Instance
            // during construction finds this window.
            Instance = this;
            InitializeComponent();
            
            // Runs after InitializeComponent because it may set WindowState to Minimized.
            ProcessCommandLineArgs();

            this.DebugConsoleGroup.Visibility = Visibility.Collapsed;
            this.UserGraphicsPanel.Visibility = Visibility.Visible;

            // Прив'язуємо наші списки до інтерфейсу!
            AllowedListBox.ItemsSource = _allowedApps;
            // The list boxes are bound to the two collections, so any later change to them must
            // run on the UI thread; LoadRulesFromCore uses Dispatcher.Invoke for this reason.
            BlockedListBox.ItemsSource = _blockedApps;

            this.Title = "TalvoTia";
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Log("SYSTEM: Графічна оболонка RalleLor успішно ініціалізована.");

            // The Loaded handler is empty; startup work happens on ContentRendered instead.
            this.Loaded += MainWindow_Loaded;

        }
        /// <summary>
        /// Hides the window the first time it becomes visible, then unsubscribes itself so that
        /// later Show calls, such as the tray Open item, are not undone.
        /// </summary>
        private void MainWindow_IsVisibleChanged_StartHidden(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue arrives boxed and must be unboxed to bool. A change to hidden is ignored
            // and keeps the handler attached.
            if ((bool)e.NewValue == true)
            {
                this.Hide();
                this.IsVisibleChanged -= MainWindow_IsVisibleChanged_StartHidden; // Відв'язуємо подію після першого спрацьовування
            }
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Resets both flags, then scans the arguments. Packaged startup-task activation can also
        /// set startHidden.
        /// </summary>
        public void ProcessCommandLineArgs()
        {
            
            string[] args = Environment.GetCommandLineArgs();
           
            this.startHidden = false;
            this.afterUpdate = false;
           
            // Starts at 1 because GetCommandLineArgs puts the program path at index 0.
            for (int i = 1; i < args.Length; i++)
            {
                // Matching ignores case and surrounding spaces, so "--HideToTray " becomes
                // "--hidetotray". Unknown arguments fall through the switch and are ignored.
                string argument = args[i].ToLowerInvariant().Trim();
                switch (argument)
                {
                    
                    case "-hidetotray":
                    case "--hidetotray":
                        this.startHidden = true;
                        break;

                    case "-afterupdate":
                    case "--afterupdate":
                        this.afterUpdate = true;
                        break;

                    case "-license":
                    case "--license":

                        // The value after -license is consumed by the i++ so the loop does not
                        // read it as a switch; when -license is the last argument nothing is
                        // consumed.
                        if (i + 1 < args.Length)
                        {
                            string lic = args[i + 1];
                            i++;
                        }
                        break;

              }
            }

            try
            {
                // Asks the app instance how it was activated. A StartupTask activation means an
                // automatic launch at sign-in, which is treated like -hidetotray. Any failure here
                // leaves startHidden as the arguments set it.
                var activatedArgs = Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();

                if (activatedArgs != null && activatedArgs.Kind == Windows.ApplicationModel.Activation.ActivationKind.StartupTask)
                {
                    this.startHidden = true;
                }
            }
            catch
            {
                // Не вдалося визначити активацію через AppInstance.
            }

            // Only minimizes here. Hiding into the tray waits for ContentRendered, because the
            // tray setting is not known yet.
            if (this.startHidden)
            {
                this.WindowState = WindowState.Minimized;
            }

            
        }

    //
    // Виконується з MainWindow_ContentRendered
    //
    public async Task TrialCheck()
{
            
    // 1 means active. In the non-packaged branch it is parsed from isAppStatusOk: a reply of "1"
    // gives 1, while "yes" or no reply gives 0 through the failed TryParse or the "0" default.
    int isActiveLicense;
    // If the Store returns no license object, this default stays in place with IsActive false and
    // the license is treated as inactive.
    CitadelLicenseInfo licenseInfo = new CitadelLicenseInfo();
    // 1. Отримання статусу ліцензії
    if (msix_runtime)
    {
        try
        {
            // Queries the Store license for the current package. This is the only source of
            // license state when msix_runtime is true.
            var context = Windows.Services.Store.StoreContext.GetDefault();
                    var appLicense = await context.GetAppLicenseAsync();

                    // IsActive, IsTrial and ExpirationDate are copied into the local snapshot; the
                    // later branches read only IsActive and IsTrial.
                    if (appLicense != null)
                    {
                        licenseInfo = new CitadelLicenseInfo
                        {
                            IsActive = appLicense.IsActive,
                            IsTrial = appLicense.IsTrial,
                            ExpirationDate = appLicense.ExpirationDate
                        };
                    }

                    // Integer switch instead of bool: IsActive becomes 1, inactive becomes 0
                    isActiveLicense = (licenseInfo != null && licenseInfo.IsActive) ? 1 : 0;
                }
        catch (Exception ex)
        {
            // A Store query failure is fatal: the user is told, the application shuts down, and
            // the return leaves every license flag untouched.
            Log($"[STORE ERROR] Failed to retrieve MSIX license: {ex.Message}");
            MessageBox.Show("Failed to verify Microsoft Store license environment. The application will now terminate.",
                            "Critical License Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }
    }
    else
    {
        // Defaults to TRIAL_VERSION when the core does not answer. Only the exact string PREMIUM
        // later selects the premium branch.
        this._AppGeneralInfo.LicenseName = GetConfigFromCore("license_status", "TRIAL_VERSION");
        // isAppStatusOk from the core decides whether the non-packaged license counts as active at
        // all.
        int.TryParse(GetConfigFromCore("isAppStatusOk", "0"), out isActiveLicense);
    }

    // 2. Базова фільтрація неактивних ліцензій
    if (isActiveLicense == 0)
    {
        // An inactive license clears both validity flags, so the master switch refuses to toggle,
        // and the About window opens modally.
        Log("UI ACTION: License inactive or trial expired. Invoking About window.");
        g_IsLicenseValid = false;
        g_IsLicenseValid_trial = false;
        ShowAboutWindow();
        return;
    }

    // From here on the license is active; the branches only decide whether it is a trial or
    // premium.
    if (msix_runtime)
    {
        // Валідний запис у MSIX-пайплайні
        if (licenseInfo.IsTrial)       // Trial
        {
            // A Store trial only sets the flags; no license file is created for it.
            Log("[MSIX] Active Trial verified by Store.");
            g_IsLicenseValid = true;
            g_IsLicenseValid_trial = true;
            // ТРІАЛ: citadel.lic НЕ ПОТРІБЕН, файл не створюється!
        }
        else                            // Premium
        {
            // A paid Store license is marked valid. The license file and server record are only
            // created when the file does not yet exist, so later starts skip both steps.
            Log("[MSIX] Premium License verified by Store.");
            g_IsLicenseValid = true;
            g_IsLicenseValid_trial = true; // Факт, що це офіційна покупка у Microsoft Store

            // ЄДИНИЙ ФІЗИЧНИЙ ФАЙЛ: citadel.lic (Факт проходження перевірки у вітрині)
            if (!CheckLicenseFileExists())
            {
                // The hardware ID is the SHA-256 hash from GetLocalHardwareId. It goes both into
                // the core-created license file and into the server registration, which is started
                // without await so a network failure cannot change the flags set above.
                string hwid = GetLocalHardwareId();
                string licenseData = "MSIX_STORE_PREMIUM";

                // 1. ПЕРШИЙ ПРІОРИТЕТ: Локальна фіксація ліцензії в ProgramData
                CreateLicenseFile(licenseData, hwid);

                // 2. ДРУГИЙ (PARALLEL) ПРІОРИТЕТ: Асинхронна реєстрація на віддаленому сервері
                // Виконується без await, щоб навіть при падінні інтернету програма залишалася Premium!
                RegisterMsixUserOnServerAsync(hwid, licenseData);

            }
        }
    }
    else
    { 
        // Non-packaged premium is trusted only after the core verifies the license file; any other
        // LicenseName goes to the trial branch.
        if (_AppGeneralInfo.LicenseName == "PREMIUM" )
        {
            // Фізична верифікація згенерованого C++ ядром файлу ліцензії
               string isVerifiedStr = GetConfigFromCore("verify_license_file", "0");


            // Only the reply "1", after trimming, counts as verified. A missing reply falls back
            // to "0".
            bool isVerified = isVerifiedStr.Trim() == "1";


                // Both validity flags follow the file check, so a failed check also blocks the
                // master switch.
                this.g_IsLicenseValid = isVerified;

            this.g_IsLicenseValid_premium = isVerified;

            // On a failed check only the UI switch state is turned off; SetMasterSwitchState sends
            // no command to the core. The warning is queued at Background priority so it appears
            // after the current work on the UI thread.
            if (!this.g_IsLicenseValid_premium)
            {
                SetMasterSwitchState(false);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("The license file appears to be corrupted. The firewall has been disabled as a precaution. Please verify the file integrity.", "License File Error", MessageBoxButton.OK, MessageBoxImage.Warning);


                }), System.Windows.Threading.DispatcherPriority.Background);
            }



        }
        else // Trial
        {

            // The core's is_trial_active must answer exactly "1" after trimming; no answer counts
            // as expired.
            bool isTrialActive = GetConfigFromCore("is_trial_active", "0").Trim() == "1";
            // An expired trial clears both flags, which blocks the master switch.
            this.g_IsLicenseValid = isTrialActive;

                this.g_IsLicenseValid_trial = isTrialActive;
            if (!this.g_IsLicenseValid_trial)
            {

                // The About window is queued at Background priority rather than shown inline, so
                // it opens after the current work on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {

                    ShowAboutWindow();


                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}








            /// <summary>
            /// The startup sequence, in an order that matters. The data path must exist before file
            /// logging can work, the service must run before either pipe connects, and settings are
            /// read before the license check. If the service cannot be started, nothing after that
            /// step runs.
            /// </summary>
            private void MainWindow_ContentRendered(object sender, EventArgs e)
        {

            // Sets program_data_path and creates the folder. Any error from the directory creation
            // propagates out of this handler.
            program_data_path = InitProgramDataPath();

            // 1. Перевіряємо та за потреби запускаємо службу ядра
            if (!StartCoreProcess())
            {
                // Returning here leaves the loading overlay shown. Every failure path of
                // StartCoreProcess except its outermost catch has already queued
                // TriggerCriticalServiceFailure, which shuts the application down.
                Log("SYSTEM ERROR: Не вдалося запустити ядро WfpKiller. Перевірте наявність файлу поруч із UI.");
                return;
            }

            // 2. Запускаємо слухача каналу подій у фоновому потоці
            _pipeThread = new Thread(BackgroundPipeListener);
            // A background thread does not keep the process alive once the application shuts down.
            _pipeThread.IsBackground = true;
            // The listener first loops until the event pipe connects, then loads the rule lists,
            // so the lists fill in asynchronously while the rest of this handler continues.
            _pipeThread.Start();

            // afterUpdate only produces a log line.
            if (this.afterUpdate)
            {
                Log("App Updated!");
            }

                // 3. СИНХРОНІЗАЦІЯ ІНТЕРФЕЙСУ З ДАНИМИ БД
                Log("SYSTEM UI: Синхронізація елементів інтерфейсу з БД...");

            // А) Синхронізація головного майстер-переключача 
            string firewallStateStr = GetConfigFromCore("firewall_enabled", "1");
            // Only the exact string "1" counts as active. Because of the "1" default, an
            // unreachable core leaves the switch shown as active.
            bool isActive = (firewallStateStr == "1");
            
            // Sets only the UI state and animation; the core's own state is not changed here.
            SetMasterSwitchState(isActive);

                // Б) Синхронізація показу іконки в треї
                List<string> results_stream_icontray = ExecuteRawCommand("CMD|GET_PARAM|show_tray_icon");
                
                // An empty reply means the core did not answer. The icon then defaults to visible,
                // so a hidden window can still be reached.
                bool shwIconTray = (results_stream_icontray != null && results_stream_icontray.Count > 0)
                                    ? results_stream_icontray[0].Trim() == "1"
                                    : true;

                // Must be set before the Close below, because OnClosing reads it.
                this.IsTrayIconEnabled = shwIconTray;

                // The tray icon's visibility follows the same setting that OnClosing uses.
                CitadelTrayIcon.Visibility = shwIconTray ? Visibility.Visible : Visibility.Collapsed;

                // Приховування вікна при старті в трей
                // Only once the tray setting is known: without the icon a hidden window could not
                // be reached, so it stays minimized on the taskbar.
                if (this.startHidden && shwIconTray)
                {
                    // Close does not end the application here. OnClosing sees IsTrayIconEnabled
                    // true, cancels the close and hides the window into the tray.
                    this.Close();
                }

            // В) Синхронізація прапорця файлового логування (file_logging в БД)
            List<string> results_stream_logging = ExecuteRawCommand("CMD|GET_PARAM|file_logging");
            // From this point on LogToFile writes to the ring file if the setting is "1".
            this.IsFileLoggingEnabled = (results_stream_logging != null && results_stream_logging.Count > 0)
                                        ? results_stream_logging[0].Trim() == "1"
                                        : false; // За замовчуванням логування вимкнено


            // ==========================================================
            // БЛОК: Відновлення стану ВІЗУАЛЬНОЇ ПАНЕЛІ ІНФОРМАЦІЇ З БД
            // ==========================================================

            // Читаємо з бази ключ "show_app_info" ("1" = показувати, "0" = приховувати)
            List<string> results_stream_appinfo = ExecuteRawCommand("CMD|GET_PARAM|show_app_info");
            // Unlike the other settings, a missing reply shows the info panel.
            this.IsAppInfoEnabled = (results_stream_appinfo != null && results_stream_appinfo.Count > 0)
                                        ? results_stream_appinfo[0].Trim() == "1"
                                        : true; // За замовчуванням показуємо

            // Тимчасово відв'язуємо події меню, щоб застосувати налаштування з БД без повторного запису
            if (MenuShowAppInfo != null)
            {
                // Handlers are detached before IsChecked is set, so applying the stored value does
                // not fire ApplyAppInfoSetting and send the same value back with SET_PARAM.
                MenuShowAppInfo.Checked -= MenuShowAppInfo_Checked;
                MenuShowAppInfo.Unchecked -= MenuShowAppInfo_Unchecked;

                MenuShowAppInfo.IsChecked = this.IsAppInfoEnabled;
            }

            // Прямий моментальний контроль видимості самої панелі інфо (щоб інтерфейс відразу змінився без кліків)
            if (InfoPanel != null)
            {
                // Panel visibility is set directly because the menu handlers are still detached at
                // this point.
                InfoPanel.Visibility = this.IsAppInfoEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            // Включаємо події меню назад. Тепер користувач може кліками керувати панеллю.
            if (MenuShowAppInfo != null)
            {
                // Reattached so that later user clicks persist through ApplyAppInfoSetting.
                MenuShowAppInfo.Checked += MenuShowAppInfo_Checked;
                MenuShowAppInfo.Unchecked += MenuShowAppInfo_Unchecked;
            }


            // ==========================================================
            // РАНТАЙМ-ДЕТЕКЦІЯ: MSIX ТА ПЕРЕВІРКА ЛІЦЕНЗІЇ
            // ==========================================================

            this.msix_runtime = EnvironmentHelper.IsRunningFromMsix();

            // msix_runtime must be assigned before TrialCheck, which branches on it. TrialCheck is
            // started without await, so the overlay is hidden and the update check starts while
            // the license is still being resolved; until then the license flags keep their initial
            // values.
            Log($"msix_runtime={msix_runtime}");
            // Викликаємо уніфіковану перевірку ліцензії, що охоплює всі режими
            TrialCheck();

            // Ховаємо заставку завантаження
            LoadingOverlay.Visibility = Visibility.Collapsed;

            // Тихий запуск автоматичної перевірки оновлень (за розкладом 7 днів)
            // при старті додатка, якщо цей прапорець увімкнено.
            if (!msix_runtime)
            {
                // Discarded task: the update check runs in the background. It is skipped entirely
                // for packaged installs.
                _ = CheckAutoUpdateOnStartupAsync();
            }
            

        }

        /// <summary>
        /// With the tray enabled the close is cancelled and the window hidden, so the core link
        /// stays open. Otherwise ShutdownCore runs first and the window is allowed to close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            
            // ==========================================================
            // ПРОТОКОЛ ЗАКРИТТЯ ВІКНА (ХРЕСТИК У ПРАВОМУ КУТУ)
            // ==========================================================
            if (this.IsTrayIconEnabled)
            {
                // 1. СЦЕНАРІЙ: ТРЕЙ УВІМКНЕНИЙ
                // Перериваємо закриття, ховаємо вікно, а ядро продовжує працювати у фоні
                e.Cancel = true;
                // Hide keeps the window object and its state alive, so TrayMenuOpen_Click can show
                // it again.
                this.Hide();
                Log("UI ACTION: Хрестик натиснуто. Вікно сховано в трей.");
            }
            else
            {
                // 2. СЦЕНАРІЙ: ТРЕЙ ВИМКНЕНИЙ
                // Повноцінне завершення роботи програми
                Log("UI ACTION: Трей вимкнено. Хрестик повністю закриває додаток...");
                // Stops the listener and closes the pipes before the window goes away.
                ShutdownCore();
                e.Cancel = false;
            }
        }

        // Фоновий метод-акумулятор інформації з Named Pipe каналу
        private void BackgroundPipeListener()
        {
            // Runs on the background thread started by ContentRendered. Log is usable here because
            // it marshals the file write to the dispatcher.
            Log("SYSTEM: Спроба підключення до захищеного тунелю MajestyPipe...");

            // The event pipe carries data only from the core to the UI; "." means the local
            // machine.
            _pipeClient = new NamedPipeClientStream(".", "MajestyPipe", PipeDirection.In, PipeOptions.Asynchronous);
            // Counts connection timeouts. With the 1-second timeout, a log line appears roughly
            // every 5 seconds while the server is not yet listening.
            int spinCount = 0;

            // Очікуємо, щоб C++ ядро встигло створити тунель і стати сервером
            while (_isRunning && !_pipeClient.IsConnected)
            {
                // The loop ends when the pipe connects or when ShutdownCore clears _isRunning.
                // Connect throws TimeoutException after 1000 ms without a server.
                try
                {
                    // Намагаємось підключитися з таймаутом 1 секунда
                    _pipeClient.Connect(1000);
                    Log("SYSTEM SUCCESS: Зв'язок із ядром MajestyCore залізобетонно встановлено!");
                }
                catch (System.TimeoutException)
                {
                    // Example: on the 5th, 10th and 15th timeout the waiting message is logged;
                    // the others are silent.
                    spinCount++;
                    // Кожні 5 спроб нагадуємо в логах, що C++ сервер ще не відкрив тунель
                    if (spinCount % 5 == 0) Log($"SYSTEM: Очікування старту сервера ядра (спроба {spinCount})...");
                }
                catch (Exception ex)
                {
                    // Errors other than a timeout may return at once, so the 1-second sleep keeps
                    // this loop from spinning.
                    Log("SYSTEM ERROR: Помилка підключення: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }

            // Одразу ж беремо актуальні правила з бази даних ядра і малюємо їх на екрані
            LoadRulesFromCore();

            // Цикл читання потоку від C++
            try
            {
                // The core must write UTF-16 little-endian text without a byte-order mark, one
                // event per line. Disposing this reader also disposes the pipe.
                using (StreamReader sr = new StreamReader(_pipeClient, new UnicodeEncoding(false, false)))
                {
                    // ReadLine blocks; the loop ends when the core closes its end or ShutdownCore
                    // closes the pipe.
                    while (_isRunning && _pipeClient.IsConnected)
                    {
                        string eventLine = sr.ReadLine();
                        // A null line means the server closed the pipe, which ends listening for
                        // good; nothing here reconnects.
                        if (eventLine == null) break;

                        // Every event line is logged, and each log message is also relayed to the
                        // core over the command pipe.
                        Log($"CORE EVENT: {eventLine}");

                        // Позначаємо, що канал працює
                        _isPipeWorking = true;

                        // Парсинг події від ядра: DROP|шлях|назва|видавець
                        if (eventLine.StartsWith("DROP|"))
                        {
                            // Кладемо подію у фонову чергу:
                            _eventQueue.Enqueue(eventLine);
                            // Розгрібаємо чергу у потоці інтерфейсу:
                            Dispatcher.BeginInvoke(new Action(ProcessQueue));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised after ShutdownCore cleared _isRunning come from closing the
                // pipe on purpose and are not reported.
                if (_isRunning)
                {
                    Log("SYSTEM ERROR під час роботи тунелю: " + ex.Message);
                    _isPipeWorking = false;
                }
            }
            // Reached after a normal end of the stream, after a read error, and after shutdown
            // alike.
            Log("SYSTEM: Зв'язок із ядром розірвано.");
        }

        /// <summary>
        /// Runs on the UI thread. ShowDialog pumps messages, so further queued ProcessQueue calls
        /// can run while a prompt is open. The _isProcessing guard makes those calls return at
        /// once, and the outer while loop later takes their events from the queue.
        /// </summary>
        private void ProcessQueue()
        {
            if (_isProcessing) return; // Якщо робота вже йде, виходимо!
            _isProcessing = true;      // Ставимо прапорець "Я вже працюю"

            try
            {
                // Забираємо події з черги ПО ОДНІЙ і показуємо по ЧЕРЗІ
                while (_eventQueue.TryDequeue(out string eventLine))
                {
                    // The line must have the form DROP|path|name|publisher. For
                    // "DROP|C:\a.exe|App|Pub", appPath is "C:\a.exe", appName "App" and pubName
                    // "Pub".
                    string[] parts = eventLine.Split('|');
                    string appPath = parts[1];
                    string appName = parts[2];
                    string pubName = parts[3];

                    // The first argument is only the file name; with the example above it is
                    // "a.exe".
                    PromptWindow prompt = new PromptWindow(System.IO.Path.GetFileName(appPath), appName, pubName, appPath);
                    prompt.ShowDialog();

                    // Only the exact decision "ALLOW" adds the path to the allowed list; every
                    // other value goes to the blocked list.
                    if (prompt.UserDecision == "ALLOW")
                    {
                        // Contains keeps the path from being listed twice. The ALLOW command is
                        // sent after the local list changes, and its reply is not checked.
                        if (!_allowedApps.Contains(appPath)) _allowedApps.Add(appPath);
                        // ВАЖЛИВО: передаємо повний шлях, а не просто ім'я
                        ExecuteRawCommand("CMD|MOVE_TO_ALLOWED|" + appPath);
                        AllowedListBox.ScrollIntoView(appPath);
                    }
                    else
                    {
                        // The block branch only updates the local list and sends no command to the
                        // core.
                        if (!_blockedApps.Contains(appPath)) _blockedApps.Add(appPath);
                        BlockedListBox.ScrollIntoView(appPath);
                    }
                }
            }
            finally
            {
                // Reset in finally so that an exception from a prompt cannot leave the queue
                // blocked for good.
                _isProcessing = false; // Розблоковуємо можливість ловити нові події
            }
        }


        //
        // ПРОТОКОЛ ЗАВАНТАЖЕННЯ ПРАВИЛ ДЛЯ СПИСКІВ UI
        //
        /// <summary>
        /// Універсальний шлюз комунікації з ядром MajestyCore.
        /// </summary>
        /// <returns>Повертає список рядків-відповідей від ядра (для запитів правил/конфігів) або порожній список для простих команд.</returns>
        public List<string> ExecuteRawCommand(string command)
        {
            // Stays empty when the connection or the exchange fails, which callers read as "no
            // answer".
            List<string> results = new List<string>();
            try
            {
                // Every call opens and closes its own connection, so calls do not share pipe state
                // and can run from any thread. The core must accept one client per command.
                using (NamedPipeClientStream cmd = new NamedPipeClientStream(".", "MajestyCmdPipe", PipeDirection.InOut, PipeOptions.None))
                {
                    // Throws TimeoutException after 3 seconds without a server; that ends in the
                    // catch below. Callers on the UI thread block for up to that long.
                    cmd.Connect(3000); // Даємо 3 секунди на встановлення зв'язку з ядром

                    // Протокол передачі UTF-8 без BOM
                    StreamWriter sw = new StreamWriter(cmd, new UTF8Encoding(false), 1024, true);
                    // Without AutoFlush the command could stay in the writer's buffer while
                    // ReadLine waits for the reply, and both ends would wait forever. The writer
                    // is created with leaveOpen true, so disposing it does not close the pipe
                    // before the reply is read.
                    sw.AutoFlush = true; // Скидаємо буфер у тунель щоразу, коли відбувається WriteLine
                    // The core splits commands on a single LF, so the platform default CRLF is not
                    // used.
                    sw.NewLine = "\n";   // UNIX-style кінець рядка

                    using (sw)
                    {
                        // The reader also leaves the pipe open, and it does not look for a
                        // byte-order mark, so the reply is always decoded as UTF-8.
                        using (StreamReader sr = new StreamReader(cmd, new UTF8Encoding(false), false, 1024, true))
                        {
                            sw.WriteLine(command);
                           

                            string line;
                            // Ends when the core closes the connection, unless the break below
                            // stops it earlier.
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Example: "CMD|GET_PARAM|x" keeps only the first reply line.
                                // "GET_RULES" reads until a RULES_END line. A "LOG|..." command
                                // matches neither rule and reads until the core closes the pipe.
                                results.Add(line);

                                // Якщо це масова відповідь зі списком правил - зупиняємось на завершальному тегу.
                                // Якщо ж це проста команда - фіксуємо перший рядок відповіді і виходимо з циклу читання.
                                if (line == "RULES_END" || command.StartsWith("CMD|")) break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and an empty list comes back. Callers must read an
                // empty list as "no answer", as SendCmd and GetConfigFromCore do with their
                // defaults. A failed LOG relay is not logged, since that log would be relayed too.
                if (!command.StartsWith("LOG|")) Log($"SYSTEM ERROR: Команда '{command}' провалилася: {ex.Message}");
            }
            // Contains every line read, including the RULES_END marker, which LoadRulesFromCore
            // skips.
            return results;
        }
        /// <summary>
        /// Called from the listener thread and after a JSON import. The pipe request runs on the
        /// calling thread, and every change to a bound collection is marshalled with
        /// Dispatcher.Invoke, which waits for the UI thread to apply it.
        /// </summary>
        private void LoadRulesFromCore()
        {
            Log("SYSTEM: Запитую список правил через універсальний шлюз...");

            // An unreachable core yields an empty list, so the loop below adds nothing and the
            // lists stay cleared.
            List<string> rulesLines = ExecuteRawCommand("GET_RULES");

            // Очищуємо списки інтерфейсу перед завантаженням
            Dispatcher.Invoke(() =>
            {
                // Cleared first so that a reload replaces the lists instead of adding to them.
                _allowedApps.Clear();
                _blockedApps.Clear();
            });

            foreach (string line in rulesLines)
            {
                // Пропускаємо технічні маркери ядра
                if (line == "RULES_BEGIN" || line == "RULES_END") continue;

                // Only lines of the form RULE|STATUS|path with at least three fields are used;
                // anything else is skipped without a message.
                string[] parts = line.Split('|');
                if (parts.Length >= 3 && parts[0] == "RULE")
                {
                    string status = parts[1];
                    // Joining everything after the status keeps paths that contain '|'. For
                    // example, "RULE|BLOCK|C:\a|b.exe" gives status BLOCK and path "C:\a|b.exe".
                    string path = string.Join("|", parts, 2, parts.Length - 2); // Захист від шляхів з '|'

                    Dispatcher.Invoke(() =>
                    {
                        // Statuses other than ALLOW and BLOCK are ignored, and a path already
                        // present is not added again.
                        if (status == "ALLOW" && !_allowedApps.Contains(path)) _allowedApps.Add(path);
                        else if (status == "BLOCK" && !_blockedApps.Contains(path)) _blockedApps.Add(path);
                    });
                }
            }

            // Reports the totals after every line has been applied, including paths that were
            // already in the lists.
            Log($"SYSTEM: Завантажено правил — дозволено: {_allowedApps.Count}, заблоковано: {_blockedApps.Count}");
        }




        
        // ==========================================================
        // ПРОТОКОЛ ПРЯМИХ КОМАНД
        // ==========================================================
        public bool SendCmd(string command)
        {
            // Use this wrapper for commands whose only reply is a status line.
            List<string> res = ExecuteRawCommand(command);
            // An empty reply, from a timeout or pipe error, is reported as FAIL.
            string status = (res.Count > 0) ? res[0] : "FAIL";

            Log($"CMD '{command}' -> {status}");
            // Success needs the exact reply "OK"; a reply of "OK " or "ok" counts as failure.
            return status == "OK";
        }
        // ==========================================================
        // ПРОТОКОЛ ЗАПИТУ ПАРАМЕТРІВ
        // ==========================================================
        public string GetConfigFromCore(string paramName, string defaultValue = "")
        {
            // The parameter name is appended unchanged, so a name containing '|' would add fields
            // to the command.
            List<string> res = ExecuteRawCommand("CMD|GET_PARAM|" + paramName);

            if (res.Count > 0)
            {
                // Returned without trimming; callers that compare against "1" trim it themselves
                // where needed. An empty reply line is returned as "" rather than the default.
                return res[0];
            }

            // The default applies only when the core gave no answer at all.
            return defaultValue;
        }

        // ==========================================================
        // ПРОТОКОЛ ПЕРЕДАЧІ ДАНИХ ЯДРА
        // ==========================================================
        private string GetRulesJsonFromCore()
        {
            // The whole JSON must arrive as one reply line, since a CMD| command reads only the
            // first line.
            List<string> resultsLines = ExecuteRawCommand("CMD|GET_RULES_JSON|");
            if (resultsLines.Count > 0)
            {
                return resultsLines[0];
            }
            // "-" marks no reply; MenuSaveRules_Click checks for exactly this value.
            return "-";
        }


        /// <summary>
        /// Succeeds only if the core's Windows service is running or becomes running within 10
        /// seconds. Each failure path inside the inner try queues TriggerCriticalServiceFailure;
        /// the outermost catch only logs.
        /// </summary>
        private bool StartCoreProcess()
        {
            try
            {
                Log("SYSTEM LOGIC [Release]: Запуск перевірки системної служби TalvoTiaService...");

                try
                {
                    // Reading Status throws InvalidOperationException when no service of that name
                    // exists, which is caught below as "not installed".
                    using (var sc = new System.ServiceProcess.ServiceController("TalvoTiaService"))
                    {
                        var status = sc.Status;

                        // StartPending also counts as success; the pipe loops wait for the server
                        // to come up.
                        if (status == System.ServiceProcess.ServiceControllerStatus.Running ||
                            status == System.ServiceProcess.ServiceControllerStatus.StartPending)
                        {
                            Log("SYSTEM SUCCESS: Служба активна.");
                            return true;
                        }

                        // Starting the service can fail without enough rights to control it; that
                        // exception lands in the generic catch below.
                        Log("SYSTEM WARNING: Служба ядра виявлена, але зупинена. Ініціюю протокол відновлення...");

                        try
                        {
                            // Відправляємо сигнал на запуск у Windows Service Control Manager
                            sc.Start();

                            // Чекаємо, поки статус стане "Running" (макс. 10 секунд)
                            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));

                            // Оновлюємо реальний статус після очікування
                            sc.Refresh();

                            // Refresh ensures the status compared here is the current one, not the
                            // value cached before the wait.
                            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                Log("SYSTEM SUCCESS: Ядро TalvoTiaService успішно активовано та перебуває в режимі RUNNING.");
                                return true;
                            }
                            else
                            {
                                Log($"[CRITICAL] Ядро не змогло увійти в статус RUNNING. Поточний стан SCM: {sc.Status}");
                                // Shuts the application down with exit code 1058.
                                TriggerCriticalServiceFailure($"Service failed to start. Current status: {sc.Status}");
                                return false;
                            }
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                            // WaitForStatus throws this timeout type from the service-control
                            // namespace, not System.TimeoutException.
                            Log("[CRITICAL] Таймаут: Служба не встигла пройти ініціалізацію за 10 секунд.");
                            TriggerCriticalServiceFailure("Timeout waiting for service to reach Running state.");
                            return false;
                        }
                        catch (Exception ex)
                        {
                            Log($"[CRITICAL] Критична помилка під час спроби запуску служби: {ex.Message}");
                            TriggerCriticalServiceFailure(ex.Message);
                            return false;
                        }
                    }
                }
                catch (System.InvalidOperationException)
                {
                    // Thrown from the ServiceController calls when the service is not installed.
                    Log("[CRITICAL] Службу TalvoTiaService не знайдено в базі даних SCM Windows.");
                    TriggerCriticalServiceFailure("Service does not exist in the system.");
                    return false;
                }
                catch (Exception ex)
                {
                    Log($"[CRITICAL] Помилка системного доступу до сервісу: {ex.Message}");
                    TriggerCriticalServiceFailure(ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The outer catch returns false without a failure dialog or shutdown.
                Log("SYSTEM ERROR у глобальному методі ініціалізації: " + ex.Message);
                return false;
            }
        }

        // === ПІДПРОГРАМА КРИТИЧНОГО ЕКСТРЕНОГО ЗАВЕРШЕННЯ ===
        private void TriggerCriticalServiceFailure(string systemError = "")
        {
            // Queued with BeginInvoke so it can be called from any thread and runs after the
            // current handler returns. Order: ShutdownCore, then the modal message, then Shutdown
            // with exit code 1058.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Log("SYSTEM EMERGENCY: Безпечне вивантаження UI. Зупинка ядра...");

                // 1. Розриваємо зв'язок з ядром
                ShutdownCore();

                // 2. Повідомлення користувачу
                
                 MessageBox.Show(
                    "Critical error: The TalvoTiaService core service could not be started.\n\n" +
                    "Safe operation of the program is impossible.\n\n" +
                    "Please:\n" +
                    "1. Restart your computer.\n" +
                    "2. If this does not help, perform a complete uninstallation of the firewall and install it on a clean system.\n" +
                    (string.IsNullOrEmpty(systemError) ? "" : $"\n[System Log: {systemError}]"),
                    "Citadel Core Emergency", MessageBoxButton.OK, MessageBoxImage.Error);
                

                // 3. Завершуємо програму з кодом 1058
                Application.Current.Shutdown(1058);
            }));
        }

        /// <summary>
        /// Callable from any thread. The file write is queued on the dispatcher, while the relay to
        /// the core starts right away, so the two copies of a message can arrive in different
        /// orders.
        /// </summary>
        public void Log(string message)
            

        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LogToFile(message);
            }));

            // Every message costs one command-pipe connection on a pool thread.
            SendLogToCore(message);
        }
        /// <summary>
        /// async void so callers can fire it and move on. Task.Run keeps the pipe connect, which
        /// can take up to 3 seconds, off the calling thread, and the empty catch discards any
        /// error.
        /// </summary>
        public async void SendLogToCore(string message)
        {
            try
            {
                // The [UI] prefix marks the message's source in the core's log. ExecuteRawCommand
                // does not log failures of LOG| commands, so a failed relay cannot start another
                // relay.
                string formattedMessage = $"[UI] {message}";
                await Task.Run(() =>
                {
                    ExecuteRawCommand("LOG|" + formattedMessage);
                });
            }
            catch {  }
        }



        /// <summary>
        /// Writes each message as one fixed 200-byte record into a file of 2560 records,
        /// overwriting the oldest record once the index wraps around.
        /// </summary>
        private void LogToFile(string msg)
        {
            // 1. Якщо логування вимкнено — негайний вихід, файл не чіпаємо
            if (!this.IsFileLoggingEnabled) return;

            // Keeps the record write and the index increment together, so two writers cannot claim
            // the same slot.
            lock (_fileLock)
            {
                try
                {
                    // 1. Форматування повного рядка з міткою часу
                    string timeStamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ";
                    // Each record is the timestamp, then this prefix, then the message.
                    string prefix = "[C#] ";
                    string fullMessage = timeStamp + prefix + msg;

                    // The record limit applies to UTF-8 bytes, not characters, so non-ASCII text
                    // takes more of the 199-byte budget.
                    byte[] logBytes = Encoding.UTF8.GetBytes(fullMessage);

                    // 2. Створення запису фіксованого розміру (Fixed-Size Record) — 200 байт
                    // Заповнюємо пробілами (0x20) заздалегідь, щоб старі хвости не залишались
                    byte[] fixedBuffer = new byte[200];
                    // Pre-filling with spaces makes a short message overwrite the old record
                    // completely.
                    for (int i = 0; i < 200; i++) fixedBuffer[i] = 32; // Заповнення пробілами

                    // Example: a 250-byte message keeps its first 199 bytes; a 50-byte message
                    // fills bytes 0 to 49, spaces fill 50 to 198, and byte 199 is the line feed.
                    int bytesToCopy = Math.Min(logBytes.Length, 199);
                    Array.Copy(logBytes, fixedBuffer, bytesToCopy);
                    fixedBuffer[199] = 10; // Обов'язковий \n в кінці (LF)

                    // 3. Запис у спільний файл журналу (citadel_ui.log)
                    // Використовуємо FileShare.ReadWrite, щоб C++ модуль мав повний доступ 
                    using (FileStream fs = new FileStream(Path.Combine(this.program_data_path, "citadel_ui.log"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        // Якщо файл новий/порожній — розширюємо до 2560 записів (500 КБ)
                        if (fs.Length == 0)
                        {
                            // A new or empty file is grown at once to 2560 × 200 = 512000 bytes,
                            // so seeking to any record stays within the file.
                            fs.SetLength(2560 * 200);
                        }

                        // Example: index 3 writes at offset 600. The index is static, starts at 0
                        // in every process and wraps from 2559 back to 0, so each run starts
                        // overwriting at the top of the file.
                        long cursor = _csLineIndex * 200;
                        fs.Position = cursor;
                        fs.Write(fixedBuffer, 0, fixedBuffer.Length);
                    }

                    // 4. Циклічний інкремент індексу за модулем 2560
                    _csLineIndex = (_csLineIndex + 1) % 2560;
                }
                catch { }
            }
        }

        //===
        //= ЛОГІКА КНОПОК ІНТЕРФЕЙСУ
        //===
        private static int _csLineIndex = 0;
        /// <summary>
        /// Stops the listener and closes both pipes; its exceptions are discarded.
        /// </summary>
        public void ShutdownCore()
        {
            // Cleared before the pipes close, so the listener treats the exception from the closed
            // stream as expected and does not report it.
            _isRunning = false;

            try
            {
                // Closing the event pipe unblocks the listener's ReadLine.
                _pipeClient?.Close();
                _cmdPipeClient?.Close();

                if (_coreProcess != null && !_coreProcess.HasExited)
                {
                    // Only runs when a core process object has been assigned and is still running.
                    _coreProcess.Kill(); // Примусово завершуємо процес ядра
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-entrancy guard for ProcessQueue; it is only touched on the UI thread.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Filled by the listener thread and drained on the UI thread by ProcessQueue.
        /// </summary>
        private ConcurrentQueue<string> _eventQueue = new ConcurrentQueue<string>();


        /// <summary>
        /// Full executable paths bound to AllowedListBox. Every Add in this class checks Contains
        /// first, so a path appears at most once.
        /// </summary>
        private ObservableCollection<string> _allowedApps = new ObservableCollection<string>();
        /// <summary>
        /// Full executable paths bound to BlockedListBox, kept free of duplicates the same way.
        /// </summary>
        private ObservableCollection<string> _blockedApps = new ObservableCollection<string>();

        /// <summary>
        /// The local lists change only after the core answers OK, so a failed command leaves the UI
        /// matching the core.
        /// </summary>
        private void BtnMoveToBlock_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no string item is selected.
            if (AllowedListBox.SelectedItem is string selectedApp)
            {
                Log($"UI ACTION: Запит на блокування {selectedApp}...");

                if (SendCmd("CMD|MOVE_TO_BLOCKED|" + selectedApp))
                {
                    // Removes the path from the allowed list and adds it to the blocked list
                    // unless it is already there.
                    _allowedApps.Remove(selectedApp);
                    if (!_blockedApps.Contains(selectedApp))
                    {
                        _blockedApps.Add(selectedApp);
                        BlockedListBox.ScrollIntoView(selectedApp);
                    }
                }
                else
                {
                    Log($"UI ERROR: Не вдалося заблокувати {selectedApp}");
                }
            }
        }

        /// <summary>
        /// Mirror of BtnMoveToBlock_Click: the lists change only after the core confirms with OK.
        /// </summary>
        private void BtnMoveToAllow_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no string item is selected in the blocked list.
            if (BlockedListBox.SelectedItem is string selectedApp)
            {
                Log($"UI ACTION: Запит на дозвіл {selectedApp}...");

                if (SendCmd("CMD|MOVE_TO_ALLOWED|" + selectedApp))
                {
                    // Removes the path from the blocked list and adds it to the allowed list
                    // unless it is already there.
                    _blockedApps.Remove(selectedApp);
                    if (!_allowedApps.Contains(selectedApp))
                    {
                        _allowedApps.Add(selectedApp);
                        AllowedListBox.ScrollIntoView(selectedApp);
                    }
                }
                else
                {
                    Log($"UI ERROR: Не вдалося дозволити {selectedApp}");
                }
            }
        }

        // Централізовано встановлює візуальні стани кнопки та анімації щита
        private void SetMasterSwitchState(bool isActive)
        {
            // Updates only the UI; callers send MASTER_SWITCH to the core themselves when the core
            // must change.
            _isFirewallActive = isActive;

            // Викликаємо анімацію перемикання шарів (0.9 при true, 0 при false)
            AnimateShieldTransition(_isFirewallActive);

            if (_isFirewallActive)
            {
                // Відображаємо активний стан
                BtnMasterSwitch.Content = "🛡️ PROTECTION: ACTIVE";
                BtnMasterSwitch.Background = new SolidColorBrush(Color.FromRgb(40, 143, 90));
            }
            else
            {
                // Відображаємо вимкнений стан
                BtnMasterSwitch.Content = "❌ PROTECTION: DISABLED";
                BtnMasterSwitch.Background = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                // Only the disabled state is logged.
                Log("UI STATUS: Бункер переведено в режим СВОБОДА.");
            }
        }
        /// <summary>
        /// Also called directly with null arguments by MenuCleanRules_Click; it never reads sender
        /// or e.
        /// </summary>
        private void BtnMasterSwitch_Click(object sender, RoutedEventArgs e)
        {

            // ==========================================================
            // 🔒 ПРОТОКОЛ ПЕРЕВІРКИ ЛІЦЕНЗІЇ
            // Без дійсної ліцензії замість перемикання показуємо About
            // ==========================================================
            if (!this.g_IsLicenseValid)
            {
                // Without a valid license the switch stays as it is in both directions; the About
                // window opens instead.
                Log("UI ACTION: Ліцензія неактивна (або тріал вичерпано). Виклик About для інформування.");
                ShowAboutWindow();

                return; // Жорстко перериваємо спробу запуску фаєрвола!
            }


            // Chooses the command from the UI state, and the UI flips only when the core answers
            // OK.
            if (_isFirewallActive)
            {
                // Викликаємо команду вимкнення фільтрації в ядрі
                Log("UI ACTION: Запит на призупинення фільтрації (OFF)...");
                if (SendCmd("CMD|MASTER_SWITCH|OFF"))
                {
                    SetMasterSwitchState(false);
                }
                else
                {
                    // On failure the button keeps showing the old state, which still matches the
                    // core.
                    Log("UI ERROR: Не вдалося призупинити фільтрацію ядра.");
                }
            }
            else
            {
                // Викликаємо команду відновлення фільтрації в ядрі
                Log("UI ACTION: Запит на відновлення фільтрації (ON)...");
                if (SendCmd("CMD|MASTER_SWITCH|ON"))
                {
                    SetMasterSwitchState(true);
                }
                else
                {
                    // On failure the button keeps showing the disabled state.
                    Log("UI ERROR: Не вдалося активувати фільтрацію ядра.");
                }
            }
        }

       


        // Спеціалізований метод плавної анімації розчинення та проявлення шарів щита
        private void AnimateShieldTransition(bool isActive)
        {
            // 1. Цільова непрозорість: 0.9 для активного стану, 0 для вимкненого
            double targetHighlightOpacity = isActive ? 0.9 : 0.0;

            // 2. Анімація непрозорості
            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                To = targetHighlightOpacity
            };

            // 3. Тривалість 400 мс з плавною кривою
            opacityAnimation.Duration = TimeSpan.FromMilliseconds(400);
            // Only To is set, so the animation starts from the current opacity; calling
            // BeginAnimation again mid-transition replaces the running animation from wherever it
            // is.
            opacityAnimation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

            // 4. Запускаємо анімацію активного шару щита

            ImgActiveShield.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        }

        // ==========================================================
        // ЕКСПОРТ ПРАВИЛ У JSON-ФАЙЛ
        // ==========================================================
        private void MenuSaveRules_Click(object sender, RoutedEventArgs e)
        {
            // Export writes the JSON exactly as the core returns it.
            Log("UI ACTION: Команда з меню -> Зберегти поточні правила у файл.");

            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.Filter = "Citadel Configuration (*.json)|*.json";
            // The suggested name carries the current date in year_month_day form; the filter adds
            // the .json extension.
            saveDialog.FileName = $"citadel_rules_backup_{DateTime.Now:yyyy_MM_dd}";
            saveDialog.Title = "Експорт конфігурації TalvoTia";

            // ShowDialog returns a nullable bool; a cancelled dialog returns false and nothing is
            // written.
            if (saveDialog.ShowDialog() == true)
            {
                string filePath = saveDialog.FileName;
                Log("UI ACTION: Вибрано файл для збереження: " + filePath);

                // The file dialog is answered before the core is asked, so a cancelled dialog
                // sends no request.
                string rulesJson = GetRulesJsonFromCore();
                // Rejects "-" for no reply, any reply starting with FAIL, and "[]" for an empty
                // rule list; in these cases no file is created.
                if (string.IsNullOrEmpty(rulesJson) || rulesJson == "-" || rulesJson.StartsWith("FAIL") || rulesJson == "[]")
                {
                    MessageBox.Show("Your rule list in TalvoTia memory is currently empty or the core is unreachable.",
                                    "TalvoTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                try
                {
                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    File.WriteAllText(filePath, rulesJson.Trim(), Encoding.UTF8);
                    Log("SUCCESS: Конфігурацію успішно збережено у файл: " + filePath);
                    MessageBox.Show("All TalvoTia rules have been saved successfully!",
                                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("[CRITICAL] Помилка запису конфіг-файлу: " + ex.Message);
                    MessageBox.Show("Failed to write the file: " + ex.Message,
                                    "System Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ==========================================================
        // МАСОВИЙ ІМПОРТ ПРАВИЛ З JSON-ФАЙЛУ
        // ==========================================================
        private void MenuLoadRules_Click(object sender, RoutedEventArgs e)
        {
            // The import replaces the core's rules in one command, then reloads the lists from the
            // core.
            Log("UI ACTION: Команда з меню -> Масовий імпорт правил із JSON.");

            Microsoft.Win32.OpenFileDialog openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON Backup Files (*.json)|*.json|All files (*.*)|*.*",
                Title = "Виберіть файл конфігурації правил"
            };

            // Cancelling the dialog returns before anything is read or sent.
            if (openDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Весь JSON має пройти одним рядком через канал команд
                string jsonContent = File.ReadAllText(openDialog.FileName).Replace("\r", "").Replace("\n", " ");

                // The command pipe carries one line per command. The read just before this removed
                // CR and turned LF into spaces, so "{\r\n\"a\":1\r\n}" becomes "{ \"a\":1 }".
                Log("SYSTEM: Надсилаємо JSON конфіг у ядро одним пакетом...");
                // The JSON follows the command prefix unchanged; a very large file still becomes
                // one long line.
                string command = "CMD|LOAD_BULK_JSON|" + jsonContent;
                List<string> response = ExecuteRawCommand(command);

                // Success is any reply starting with OK, a prefix match unlike the exact match in
                // SendCmd.
                if (response.Count > 0 && response[0].StartsWith("OK"))
                {
                    Log("SYSTEM SUCCESS: Ядро успішно імпортувало та застосувало новий конфіг.");
                    // Reloading from the core, rather than parsing the file here, keeps the lists
                    // equal to what the core actually stored.
                    LoadRulesFromCore();
                    MessageBox.Show("Configuration successfully imported and activated!",
                                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Log("[ERROR] Ядро відхилило пакет імпорту. Перевірте валідність JSON структури.");
                    MessageBox.Show("Failed to perform bulk configuration import.",
                                    "Operation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Log("[CRITICAL] Помилка імпорту конфігу: " + ex.Message);
                MessageBox.Show("Error: " + ex.Message, "Process Failure", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================================
        // ПОВНЕ ОЧИЩЕННЯ ТАБЛИЦІ ПРАВИЛ
        // ==========================================================
        private void MenuCleanRules_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation, turns protection off for the wipe, and turns it back on
            // afterwards if it was on.
            Log("UI ACTION: Команда з меню -> Очистити поточну таблицю правил.");

            // Any answer other than Yes cancels without changing anything.
            if (MessageBox.Show("Are you sure you want to COMPLETELY delete all rules from the system?\nThis action will irreversibly clear the database!",
                                "Warning: Global Cleanup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Log("SYSTEM: Очищення скасовано користувачем.");
                return;
            }

            // Captured before toggling so that the finally block knows whether to turn protection
            // back on.
            bool wasActive = _isFirewallActive;
            try
            {
                Log("SYSTEM: Запуск протоколу безпечного очищення...");

                // На час очищення фаєрвол вимикається
                if (wasActive)
                {
                    Log("SYSTEM: Фаєрвол активний. Програмно вимикаємо через клік кнопки...");
                    // Calling the click handler reuses its license gate and OFF command. Without a
                    // valid license it opens About instead, _isFirewallActive stays true, and the
                    // finally block then does nothing.
                    BtnMasterSwitch_Click(null, null);
                }

                Log("SYSTEM: Надсилаємо запит на повне обнулення ОЗУ та БД...");
                // Sent even if turning protection off failed.
                List<string> response = ExecuteRawCommand("CMD|WIPE_RULES|");

                // The local lists are cleared only when the core confirms with a reply starting
                // with OK.
                if (response.Count > 0 && response[0].StartsWith("OK"))
                {
                    Log("SYSTEM SUCCESS: Ядро успішно зачистило ОЗУ та SQLite таблицю.");
                    _allowedApps.Clear();
                    _blockedApps.Clear();
                    MessageBox.Show("System completely cleaned. All lists are empty.",
                                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Log("[ERROR] Ядро відхилило команду очищення або сталася помилка БД.");
                    MessageBox.Show("Failed to perform complete cleanup on the core side.",
                                    "Operation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the finally block still restores protection.
                Log("[CRITICAL] Помилка під час виконання Wipe-протоколу: " + ex.Message);
            }
            finally
            {
                // Повертаємо фаєрвол у попередній стан, якщо його справді вимкнули
                if (wasActive && !_isFirewallActive)
                {
                    // Runs only if protection was on before and the OFF step really turned it off,
                    // so a failed OFF never toggles a second time.
                    Log("SYSTEM: Повертаємо стан фаєрвола назад (ON) через клік кнопки...");
                    BtnMasterSwitch_Click(null, null);
                }
            }
        }

        // ==========================================================
        // КОНТРОЛЬ ПРИХОВУВАННЯ ІНФО-ПАНЕЛІ У НАЛАШТУВАННЯХ ПРОГРАМИ
        // ==========================================================
        private void MenuShowAppInfo_Checked(object sender, RoutedEventArgs e)
        {
            // Persists the new value through the core before showing the panel.
            ApplyAppInfoSetting(true);
        }

        private void MenuShowAppInfo_Unchecked(object sender, RoutedEventArgs e)
        {
            // Persists the new value through the core before hiding the panel.
            ApplyAppInfoSetting(false);
        }

        /// <summary>
        /// The core is updated first. The field and the panel change only on OK; otherwise the
        /// check mark is put back to the stored value.
        /// </summary>
        private void ApplyAppInfoSetting(bool show)
        {
            // The core stores the setting as "1" or "0", the same form ContentRendered reads at
            // startup.
            string val = show ? "1" : "0";
            Log($"UI ACTION: Запит через меню на зміну show_app_info на: {val}");

            // Відправляємо команду SET_PARAM до C++ ядра
            if (SendCmd("CMD|SET_PARAM|show_app_info|" + val))
            {
                // Updated only after the core confirmed, so the field always matches the stored
                // setting.
                this.IsAppInfoEnabled = show;
                Log("UI SUCCESS: Параметр show_app_info успішно збережено в С++ ядрі.");

                // Миттєво змінюємо видимість панелі на екрані
                if (InfoPanel != null)
                {
                    InfoPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                Log("UI ERROR: Ядро Citadel не змогло обробити або записати параметр show_app_info.");

                // Тимчасово відв'язуємо події меню, щоб повернення галочки не викликало повторний запит
                if (MenuShowAppInfo != null)
                {
                    // Detaching the handlers keeps the rollback of IsChecked from firing another
                    // Checked or Unchecked event and sending a second request.
                    MenuShowAppInfo.Checked -= MenuShowAppInfo_Checked;
                    MenuShowAppInfo.Unchecked -= MenuShowAppInfo_Unchecked;

                    // Повертаємо галочку меню у фактичний стан, бо ядро відхилило зміну
                    MenuShowAppInfo.IsChecked = this.IsAppInfoEnabled;

                    MenuShowAppInfo.Checked += MenuShowAppInfo_Checked;
                    MenuShowAppInfo.Unchecked += MenuShowAppInfo_Unchecked;
                }

                // Інформаційне вікно помилки для клієнта
                 MessageBox.Show("Failed to update settings. Please check if Citadel core service is active.",
                                "TalvoTia - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                
            }
        }
        // ==========================================================
        // ОБРОБКА ВИБОРУ В СПИСКАХ
        // ==========================================================
        private void AnyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shared by both list boxes; the sender tells which one changed.
            try
            {
                // A sender that is not a ListBox, or an empty selection, falls to the else branch
                // and disables both move buttons.
                ListBox currentListBox = sender as ListBox;

                // 1. Вибір може бути лише в одному зі списків
                if (currentListBox != null && currentListBox.SelectedItem != null)
                {
                    // Items are full paths, so ToString gives the path.
                    string currentPath = currentListBox.SelectedItem.ToString();

                    // Знімаємо вибір в іншому списку без повторного виклику обробника
                    if (currentListBox == AllowedListBox)
                    {
                        // Detached while the other selection is cleared, because that clear would
                        // re-enter this handler with no selection and disable both buttons.
                        BlockedListBox.SelectionChanged -= AnyList_SelectionChanged;
        
                        BlockedListBox.SelectedItem = null;
        
            		    BlockedListBox.SelectionChanged += AnyList_SelectionChanged;

                        // With an allowed item selected, only moving it to the blocked list is
                        // possible.
                        this.BtnMoveToBlock.IsEnabled = true;
                        this.BtnMoveToAllow.IsEnabled = false;
                    }
                    else if (currentListBox == BlockedListBox)
                    {
                        AllowedListBox.SelectionChanged -= AnyList_SelectionChanged;
        
                        AllowedListBox.SelectedItem = null;
        
                        AllowedListBox.SelectionChanged += AnyList_SelectionChanged;

                        // With a blocked item selected, only moving it to the allowed list is
                        // possible.
                        this.BtnMoveToAllow.IsEnabled = true;
                        this.BtnMoveToBlock.IsEnabled = false;
                    }

                    // 2. Заповнюємо інфо-панель
                    if (string.IsNullOrEmpty(currentPath))
                    {
                        // An empty path shows the placeholder text instead of details.
                        ResetInfoPanel();
                        return;
                    }

                    // The resource indexer returns null for a missing key, and the cast keeps that
                    // null, so the check below skips filling the panel.
                    AppVisualConverter resConv = (AppVisualConverter)this.Resources["AppVisualConverter"];
                    if (resConv != null)
                    {
                        // The NAME parameter asks the converter for a display name; if it returns
                        // null, the file name is used.
                        var nameResult = resConv.Convert(currentPath, typeof(string), "NAME", CultureInfo.CurrentCulture);
                        string resolvedName = nameResult != null ? nameResult.ToString() : Path.GetFileName(currentPath);
                        InfoTitle.Text = resolvedName;

                        InfoPathText.Text = currentPath;

                        // The ICON parameter asks for an image; any result that is not an
                        // ImageSource clears the icon.
                        var iconResult = resConv.Convert(currentPath, typeof(ImageSource), "ICON", CultureInfo.CurrentCulture);
                        InfoIcon.Source = iconResult as ImageSource;
                    }
                }
                else // Нічого не вибрано
                {
                    // Happens when the selection is cleared, for example after the selected item
                    // is moved to the other list.
                    this.BtnMoveToBlock.IsEnabled = false;
                    this.BtnMoveToAllow.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {

                // Any converter or UI error is logged and the panel keeps its previous content.
                Log("ERROR [UI Selection]: " + ex.Message);
            }
        }

        private void InfoPathText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Copies only text containing a backslash. That excludes the ResetInfoPanel
            // placeholder and the confirmation message, so clicking either one does nothing.
            try
            {
                string currentPath = this.InfoPathText.Text;

                if (!string.IsNullOrEmpty(currentPath) && currentPath.Contains("\\"))
                {
                    // Clipboard access can fail while another process holds the clipboard; the
                    // catch below only logs it.
                    Clipboard.SetText(currentPath);
                    // Saved so the timer can put the path back after the confirmation.
                    string originalText = this.InfoPathText.Text;
                    this.InfoPathText.Text = "✓ Path successfully copied!";
                    this.InfoPathText.Foreground = Brushes.Green;

                    // One-shot timer: the Tick handler restores the text and stops the timer, so
                    // it fires only once per click.
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(1500)
                    };
                    timer.Tick += (s, args) =>
                    {
                        this.InfoPathText.Text = originalText;
                        // Restores the blue hover colour rather than grey; MouseLeave returns it
                        // to grey.
                        this.InfoPathText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2980B9"));
                        timer.Stop();
                    };
                    timer.Start();
                    // The copied path is also logged and relayed to the core.
                    Log($"UI: Шлях '{currentPath}' скопійовано в буфер обміну.");
                }
            }
            catch (Exception ex)
            {
                this.Log("ERROR [Clipboard Copy]: " + ex.Message);
            }
        }

        /// <summary>
        /// Only real paths, recognized by a backslash, get the link colour.
        /// </summary>
        private void InfoPathText_MouseEnter(object sender, MouseEventArgs e)
        {
            // Підсвічуємо шлях синім, як посилання
            string currentText = this.InfoPathText.Text;
            if (!string.IsNullOrEmpty(currentText) && currentText.Contains("\\"))
            {
                this.InfoPathText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2980B9")); // Синій колір, як посилання
            }
        }

        /// <summary>
        /// Leaving the text while the confirmation shows keeps it green until the timer restores
        /// the path.
        /// </summary>
        private void InfoPathText_MouseLeave(object sender, MouseEventArgs e)
        {
            // Повертаємо сірий колір, якщо не показується повідомлення про копіювання
            if (this.InfoPathText.Text != "✓ Path successfully copied!")
            {
                this.InfoPathText.Foreground = Brushes.Gray; // Нормальний сірий колір повторно
            }
        }


        /// <summary>
        /// The placeholder contains no backslash, so the copy and hover handlers ignore it.
        /// </summary>
        private void ResetInfoPanel()
        {
            InfoTitle.Text = "No process selected";
            InfoPathText.Text = "Select a program from the list to view details.";
            InfoIcon.Source = null;
        }
        // Обробник події: відкрити діалогове вікно налаштувань
        private void MenuSettingsWindow_Click(object sender, RoutedEventArgs e)
        {
            // Запит стану чекбоксів UI до C++ ядра
            Log("UI ACTION: Запит параметрів для вікна налаштувань...");
            // Read fresh each time the dialog opens; no reply counts as off.
            List<string> streamFileLog = ExecuteRawCommand("CMD|GET_PARAM|file_logging");
            // Only "1" after trimming enables logging in the dialog.
            bool isLoggingActive = (streamFileLog != null && streamFileLog.Count > 0) && (streamFileLog[0].Trim() == "1");


            // Read fresh from the core; no reply counts as off.
            List<string> streamAutoUpdate = ExecuteRawCommand("CMD|GET_PARAM|auto_update_check");
            bool isAutoUpdateEnabled = (streamAutoUpdate != null && streamAutoUpdate.Count > 0) && (streamAutoUpdate[0].Trim() == "1");

            // Передаємо поточний стан параметрів у вікно налаштувань
            SettingsWindow settingsWin = new SettingsWindow();
            settingsWin.Owner = this;
            // Must run before ShowDialog so the dialog opens with the current values; the tray
            // value comes from the field, not from the core.
            settingsWin.InitSettingsState(isLoggingActive, this.IsTrayIconEnabled, isAutoUpdateEnabled);

            // Відкриваємо вікно в модальному режимі
            Log("UI ACTION: Відкриття вікна налаштувань Citadel... ");
            // Modal: this handler waits here until the settings window closes.
            settingsWin.ShowDialog();
            Log("UI ACTION: Вікно налаштувань закрите.");
        }
       

        // ==========================================================
        // ВІКНО ABOUTWINDOW
        // ==========================================================
        private void ShowAboutWindow()
        {
            // The About window is modal, so callers such as TrialCheck and the master switch wait
            // until it is closed.
            Log("UI ACTION: Запит системної інформації з таблиці app_settings...");

            AboutWindow aboutWin = new AboutWindow();
            // The owner keeps it above the main window.
            aboutWin.Owner = this; // Вікно поверх головного

            // Blocks the caller until the user closes the window.
            aboutWin.ShowDialog();
        }

        // Обробник події для пункту меню About
        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // Same modal About window that license failures open.
            ShowAboutWindow();
        }
        // Обробник події пункту меню: Допомога (Help)
        private void MenuHelp_Click(object sender, RoutedEventArgs e)
        {
            // A new, separate help window is created on every click.
            HelpWindow helpWin = new HelpWindow();

            // Вікно допомоги незалежне: без Owner і не модальне
            helpWin.Show();
        }

        // ==========================================================
        // ВЕРСІОНУВАННЯ З БД (ЖИВИЙ ЗАПИТ)
        // ==========================================================
        
        private Version GetAppVersionFromDatabase()
        {
            // A missing value or the "-" default gives version 1.0. A value Version cannot parse,
            // such as "abc", throws and also ends as 1.0, while " 2.3.1 " parses to 2.3.1 after
            // trimming.
            try
            {
                string ver = GetConfigFromCore("app_version", "-");

                if (string.IsNullOrEmpty(ver) || ver == "-")
                {
                    // Same result as the catch below, for the no-answer case.
                    return new Version("1.0"); // Фіксований мінімум
                }

                // Version needs at least major.minor, so a single number such as "2" throws and
                // falls back to 1.0.
                return new Version(ver.Trim());
            }
            catch (Exception ex)
            {
                Log("SYSTEM WARNING: Failed to parse DB version (" + ex.Message + "). Falling back to safe default.");
                return new Version("1.0");
            }
        }
        // ==========================================================
        // ПЕРЕВІРКА ВАЛІДНОСТІ СЕРІЙНОГО НОМЕРА
        // ==========================================================
        private bool IsValidSerial(string serial)
        {
            // Null, empty or whitespace values are rejected before any text checks.
            if (string.IsNullOrWhiteSpace(serial)) return false;

            // Compared in lower case, so "To Be Filled By O.E.M." is rejected through "to be
            // filled". A padded " 0 " is trimmed to "0" and rejected too.
            string cleanSerial = serial.ToLower().Trim();

            // Відсіюємо типові заглушки BIOS:
            if (cleanSerial == "none" || cleanSerial.Contains("to be filled") ||
                cleanSerial.Contains("o.e.m") || cleanSerial == "0" || cleanSerial == "unknown")
            {
                return false;
            }

            // Any other non-empty value is accepted as a real serial.
            return true;
        }

        // ==========================================================
        // ОТРИМАННЯ АПАРАТНОГО ІДЕНТИФІКАТОРА
        // ==========================================================
        public string GetLocalHardwareId()
        {
            // The board part comes from the first valid registry source in a fixed order; the CPU
            // identifier is always read. Both feed a SHA-256 hash, so the same machine gives the
            // same ID as long as these values do not change.
            string boardSerial = "";
            string cpuSerial = "";

            try
            {
                // 1. Серійний номер материнської плати
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SystemInformation"))
                {
                    // A missing key or value gives null, which IsValidSerial rejects, and the next
                    // source is tried.
                    string val = key?.GetValue("BaseBoardSerialNumber")?.ToString();
                    if (IsValidSerial(val)) boardSerial = val.Trim();
                }

                // 2. Резерв: серійний номер плати з розділу BIOS
                if (String.IsNullOrEmpty(boardSerial))
                {
                    // Only consulted when the previous source gave nothing valid.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    {
                        string val = key?.GetValue("BaseBoardSerialNumber")?.ToString();
                        if (IsValidSerial(val)) boardSerial = val.Trim();
                    }
                }

                // 3. Резерв: SystemSerialNumber
                if (String.IsNullOrEmpty(boardSerial))
                {
                    // Same BIOS key, but the system serial replaces the board serial.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    {
                        string val = key?.GetValue("SystemSerialNumber")?.ToString();
                        if (IsValidSerial(val)) boardSerial = val.Trim();
                    }
                }

                // 4. Резерв: MachineId з SQMClient
                if (String.IsNullOrEmpty(boardSerial))
                {
                    // Last registry source for the board part.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SQMClient"))
                    {
                        string val = key?.GetValue("MachineId")?.ToString();
                        if (IsValidSerial(val)) boardSerial = val.Trim();
                    }
                }

                // 5. Ідентифікатор процесора
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    // Read without validation; a missing key leaves it empty.
                    cpuSerial = key?.GetValue("Identifier")?.ToString()?.Trim() ?? "";
                }
            }
            catch (Exception ex) { MainWindow.Instance?.Log("[HWID REGISTRY ERROR] " + ex.Message); }

            // Останній резерв: ім'я машини та кількість ядер
            if (string.IsNullOrEmpty(boardSerial) && string.IsNullOrEmpty(cpuSerial))
            {
                // Used only when both parts are empty, so the ID then depends on the machine name
                // and the processor count.
                boardSerial = Environment.MachineName;
                int cpuCores = Environment.ProcessorCount;
                cpuSerial = cpuCores.ToString();
            }

            // Прибираємо фігурні дужки GUID
            boardSerial = boardSerial.Replace("{", "").Replace("}", "").Trim();

            // Example: board "AB12" and CPU identifier "Intel64 X" become the prefix, "ab12" and
            // "intel64 x" joined by '|' after lowercasing. Any change in case, spacing or order
            // gives a different hash.
            string combinedHwRaw = "citadelhwid|" + boardSerial + "|" + cpuSerial;
            string rawToLogAndHash = combinedHwRaw.ToLower();

            // Logs the exact string that is about to be hashed.
            MainWindow.Instance?.Log($"[DEBUG C# RAW]: {rawToLogAndHash}");

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // UTF-8 bytes of the lowercase string are hashed, so any other code that checks
                // this ID must hash the same bytes.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(rawToLogAndHash);
                byte[] hash = sha.ComputeHash(bytes);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in hash)
                {
                    // x2 gives two lowercase hex digits per byte; the 32-byte hash becomes 64
                    // characters.
                    sb.Append(b.ToString("x2"));
                }

                // C# повертає SHA-256 хеш у нижньому регістрі
                return sb.ToString().ToLower();
            }
        }


        //--

        
            
        private void TrayMenuOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any exception while showing the window is ignored.
            try
            {
                // Виводимо вікно на передній план
                this.Show();
                // Show alone would leave a window minimized at startup still minimized;
                // RestoreWindow returns it to normal size, and Activate brings it to the front.
                System.Windows.SystemCommands.RestoreWindow(this);
                this.Activate();
             
            }
            catch (Exception ex)
            {
                
            }
        }

        // Обробник події для пункту контекстного меню "Exit"
        private void TrayMenuExit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Зупиняємо зв'язок з ядром і закриваємо додаток
            ShutdownCore();
            // ShutdownCore runs first, so the listener sees _isRunning cleared when its pipe
            // closes.
            System.Windows.Application.Current.Shutdown();
        }




        //==
        //
        //
        public async Task CheckAutoUpdateOnStartupAsync()
        {
            // 1. Запитуємо прапорець автоматичної перевірки оновлень
            List<string> streamResult = ExecuteRawCommand("CMD|GET_PARAM|auto_update_check");

            // Якщо галочка вимкнена (не "1"), то програма тихо виходить
            if (streamResult == null || streamResult.Count == 0 || streamResult[0].Trim() != "1")
            {
                // Only an explicit "1" runs the check; no reply means no check.
                return;
            }

            try
            {
                // 2. Інтервал 7 днів у секундах Unix-часу
                // 7 днів * 24 год * 60 хв * 60 сек = 604800 секунд
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Stays 0 when the stored value is missing or not a number, which makes
                // secondsPassed large enough for the check to run.
                long lastCheckUnix = 0;

                List<string> unixStream = ExecuteRawCommand("CMD|GET_PARAM|auto_update_lastcheck");
                if (unixStream != null && unixStream.Count > 0 && long.TryParse(unixStream[0].Trim(), out long val))
                {
                    lastCheckUnix = val;
                }

                // 3. Перевіряємо, чи минуло 7 днів з останньої перевірки
                long secondsPassed = nowUnix - lastCheckUnix;
                // Example: now 1000000 and last check 500000 give 500000 seconds passed, which is
                // below 604800, so the check is skipped.
                if (secondsPassed < 604800)
                {
                    Log($"SYSTEM: Auto-update schedule skipped. 7 days have not passed yet.");
                    return;
                }

                // 4. Оновлюємо мітку часу і запускаємо тиху перевірку оновлень
                Log("SYSTEM: 7 days passed. Updating database timestamp and running silent check...");
                // The new timestamp is stored before the check runs, so even a failed check waits
                // another 7 days.
                ExecuteRawCommand($"CMD|SET_PARAM|auto_update_lastcheck|{nowUnix}");
                // The About window is created only to run its update check silently; it is never
                // shown.
                AboutWindow updateChecker = new AboutWindow();
                await updateChecker.RunUpdateCheckCoreAsync(isSilent: true);
            }
            catch (Exception ex)
            {
                // Errors from the check are only logged.
                Log($"SYSTEM ERROR: Failed during startup update execution. Details: {ex.Message}");
            }
        }
        #region LICENSE_AND_DATA_PATH_METHODS

        /// <summary>
        /// Перевіряє наявність файлу citadel.lic у папці програми в ProgramData.
        /// </summary>
        public bool CheckLicenseFileExists()
        {
            // Builds the same folder path as InitProgramDataPath on its own, so it also works
            // before program_data_path is set.
            string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string appDir = System.IO.Path.Combine(dataDir, "TalvoTia");
            string licPath = System.IO.Path.Combine(appDir, "citadel.lic");

            // Only checks that the file exists; verifying its content is left to the core's
            // verify_license_file.
            if (File.Exists(licPath))
            {
                Log($"[LICENSE] License file found: citadel.lic");
                return true;
            }

            Log($"[LICENSE] License file missing in ProgramData.");
            return false;
        }

        /// <summary>
        /// Просить ядро створити ліцензійний файл. Повертає результат операції.
        /// </summary>
        public bool CreateLicenseFile(string key, string hwid)
        {
            // The core writes the file; this method only passes the key and hardware ID and
            // reports its OK or failure.
            try
            {
                // The key is logged in full.
                Log($"[LICENSE] Attempting to create license file via core for key: {key}");

                // Команда ядру: CMD|create_license_file|KEY|HWID
                bool cppSuccess = SendCmd($"CMD|create_license_file|{key}|{hwid}");

                if (cppSuccess)
                {
                    Log("[LICENSE SUCCESS] citadel.lic successfully generated in ProgramData.");
                }
                else
                {
                    Log("[LICENSE ERROR] Core returned failure status when generating citadel.lic.");
                }
                return cppSuccess;
            }
            catch (Exception ex)
            {
                Log($"[LICENSE EXCEPTION] Failed to execute create_license_file: {ex.Message}");
                return false;
            }
        }



        /// <summary>
        /// Відправляє GET-запит на сервер, щоб записати покупця з Microsoft Store в БД.
        /// Виконується ПАРАЛЕЛЬНО і НЕ блокує клієнтську логіку активації.
        /// </summary>
        public async Task<bool> RegisterMsixUserOnServerAsync(string hwid, string key = "MSIX_STORE_PURCHASE")
        {
            // Registers the hardware ID and key with the license server. Every failure is logged
            // and turns into false; nothing else in the application depends on the result.
            try
            {
                // A new HttpClient is created for each call and disposed at the end.
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    // Формуємо параметри GET-запиту
                    string url = $"https://app.product-host.example/licenseregister" +
                                 $"?hwid={System.Uri.EscapeDataString(hwid)}&key={System.Uri.EscapeDataString(key)}";

                    // The full request, hardware ID included, goes to the log and to the core.
                    Log($"[REGISTER] Sending MSIX activation record to server: {url}");

                    // The body is parsed whatever the HTTP status code; an unparsable body throws
                    // and lands in the catch below.
                    HttpResponseMessage response = await httpClient.GetAsync(url);
                    string jsonString = await response.Content.ReadAsStringAsync();

                    // Десеріалізуємо відповідь сервера
                    var result = System.Text.Json.JsonSerializer.Deserialize<CitadelActivationResult>(jsonString);

                    // Success requires a parsed result whose OperationResult is true; a literal
                    // null body also counts as failure.
                    if (result != null && result.OperationResult)
                    {
                        Log("[REGISTER SUCCESS] User successfully recorded in Microsoft Store users DB.");
                        return true;
                    }
                    else
                    {
                        // Shows the server's error text when it sent one.
                        string serverError = result?.Error ?? "Unknown server error";
                        Log($"[REGISTER FAIL] Server failed to record user. Reason: {serverError}. User record lost on server, but client operation continues.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Ловимо відключення інтернету або падіння сервера
                Log($"[REGISTER EXCEPTION] Server unreachable or request failed: {ex.Message}. User record lost on server, but client operation continues.");
                // Network failures, timeouts and parse errors all end here.
                return false;
            }
        }
        /// <summary>
        /// Ініціалізує шлях до папки TalvoTia у ProgramData.
        /// Повертає готовий рядок шляху.
        /// </summary>
        public string InitProgramDataPath()
        {
            // 1. Дізнаємось справжній шлях до C:\ProgramData
            string commonAppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // 2. Формуємо шлях до папки програми
            program_data_path = System.IO.Path.Combine(commonAppDataRoot, "TalvoTia");

            // CreateDirectory also creates missing parent folders. Errors are rethrown unchanged
            // to ContentRendered.
            try
            {
                // 3. Перевіряємо наявність та створюємо папку, якщо відсутня
                if (!System.IO.Directory.Exists(program_data_path))
                {
                    System.IO.Directory.CreateDirectory(program_data_path);
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Also stored in program_data_path above; ContentRendered assigns the returned value
            // to the field again.
            return program_data_path;

    }
        #endregion LICENSE_AND_DATA_PATH_METHODS
   }
}
