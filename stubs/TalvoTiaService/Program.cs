// STAND-IN: a plain replacement for TalvoTiaService, the firewall core of TalvoTia, which is not
// in this repository. It filters no traffic. It only answers TalvoTia.exe on the command pipe
// (MainWindow.ExecuteRawCommand) and feeds its event pipe (MainWindow.BackgroundPipeListener),
// keeping settings and rules in memory. Its licence answers always refuse.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalvoTiaService
{
    public static class Program
    {
        private const string CommandPipeName = "MajestyCmdPipe";
        private const string EventPipeName = "MajestyPipe";

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private static readonly object _lock = new object();

        private static readonly Dictionary<string, string> _settings = new Dictionary<string, string>
        {
            ["firewall_enabled"] = "1",
            ["show_tray_icon"] = "1",
            ["show_app_info"] = "1",
            ["file_logging"] = "0",
            ["auto_update_check"] = "0",
            ["app_version"] = typeof(Program).Assembly.GetName().Version!.ToString(),
        };

        // The licence server's answers: always refused, and SET_PARAM can't change them.
        private static readonly Dictionary<string, string> _licence = new Dictionary<string, string>
        {
            ["license_status"] = "TRIAL_VERSION",
            ["isAppStatusOk"] = "0",
            ["is_trial_active"] = "0",
            ["verify_license_file"] = "0",
            ["trial_days_left"] = "-2",
        };

        // Path -> RuleItem.action: 1 allows, 0 blocks.
        private static readonly Dictionary<string, int> _rules = new Dictionary<string, int>();
        private static readonly List<StreamWriter> _eventClients = new List<StreamWriter>();

        private record RuleItem(int action, string exe_path);

        public static void Main()
        {
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new CoreService());
                return;
            }

            Start();
            Console.WriteLine($"TalvoTiaService stand-in: listening on pipes {CommandPipeName} and {EventPipeName}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        [SupportedOSPlatform("windows")]
        private class CoreService : ServiceBase
        {
            public CoreService()
            {
                ServiceName = "TalvoTiaService";
            }

            protected override void OnStart(string[] args) => Start();
        }

        private static void Start()
        {
            Task.Run(ServeCommandsAsync);
            Task.Run(ServeEventsAsync);
        }

        private static NamedPipeServerStream CreatePipe(string name, PipeDirection direction)
        {
            if (!OperatingSystem.IsWindows())
            {
                return new NamedPipeServerStream(name, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                                                 PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }

            // The service runs as LocalSystem; the signed-in user's TalvoTia.exe must still connect.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                      PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(name, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                                                   PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }

        private static async Task ServeEventsAsync()
        {
            while (true)
            {
                NamedPipeServerStream pipe = CreatePipe(EventPipeName, PipeDirection.Out);
                await pipe.WaitForConnectionAsync();
                lock (_eventClients)
                {
                    _eventClients.Add(new StreamWriter(pipe, new UnicodeEncoding(false, false)) { AutoFlush = true, NewLine = "\n" });
                }
            }
        }

        private static async Task ServeCommandsAsync()
        {
            while (true)
            {
                NamedPipeServerStream pipe = CreatePipe(CommandPipeName, PipeDirection.InOut);
                await pipe.WaitForConnectionAsync();
                _ = Task.Run(() => HandleConnection(pipe));
            }
        }

        private static void HandleConnection(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var reader = new StreamReader(pipe, Utf8, false, 1024, true);
                    var writer = new StreamWriter(pipe, Utf8, 1024, true) { NewLine = "\n" };
                    string? request = reader.ReadLine();
                    if (request == null) return;

                    foreach (string line in Answer(request))
                    {
                        writer.WriteLine(line);
                    }
                    writer.Flush();
                    if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
                }
                catch (IOException)
                {
                    // The client went away before the reply; nothing to do.
                }
            }
        }

        private static List<string> Answer(string request)
        {
            if (request == "GET_RULES")
            {
                var lines = new List<string> { "RULES_BEGIN" };
                lock (_lock)
                {
                    lines.AddRange(_rules.Select(r => $"RULE|{(r.Value == 1 ? "ALLOW" : "BLOCK")}|{r.Key}"));
                }
                lines.Add("RULES_END");
                return lines;
            }
            if (request.StartsWith("LOG|"))
            {
                AppendCoreLog(request.Substring(4));
                return new List<string>();
            }
            if (request.StartsWith("DROP|"))
            {
                return new List<string> { PassOnEvent(request) ? "OK" : "FAIL|no event pipe client" };
            }

            string[] parts = request.Split('|', 3);
            if (parts.Length < 3 || parts[0] != "CMD")
            {
                return new List<string> { "FAIL|unknown request" };
            }
            string argument = parts[2];

            lock (_lock)
            {
                switch (parts[1])
                {
                    case "GET_PARAM":
                        if (_licence.TryGetValue(argument, out string? licenceValue)) return new List<string> { licenceValue };
                        return _settings.TryGetValue(argument, out string? value) ? new List<string> { value } : new List<string>();

                    case "SET_PARAM":
                        string[] keyValue = argument.Split('|', 2);
                        if (keyValue.Length < 2 || _licence.ContainsKey(keyValue[0])) return new List<string> { "FAIL|read-only" };
                        _settings[keyValue[0]] = keyValue[1];
                        return new List<string> { "OK" };

                    case "MOVE_TO_ALLOWED":
                        _rules[argument] = 1;
                        return new List<string> { "OK" };

                    case "MOVE_TO_BLOCKED":
                        _rules[argument] = 0;
                        return new List<string> { "OK" };

                    case "MOVE_TO_ALLOWED_NODB":
                        return new List<string> { "OK" };

                    case "MASTER_SWITCH":
                        if (argument != "ON" && argument != "OFF") return new List<string> { "FAIL|expected ON or OFF" };
                        _settings["firewall_enabled"] = argument == "ON" ? "1" : "0";
                        return new List<string> { "OK" };

                    case "GET_RULES_JSON":
                        return new List<string> { JsonSerializer.Serialize(_rules.Select(r => new RuleItem(r.Value, r.Key))) };

                    case "LOAD_BULK_JSON":
                        List<RuleItem>? items;
                        try
                        {
                            items = JsonSerializer.Deserialize<List<RuleItem>>(argument);
                        }
                        catch (JsonException ex)
                        {
                            return new List<string> { "FAIL|" + ex.Message.Replace('\n', ' ') };
                        }
                        if (items == null || items.Any(i => string.IsNullOrEmpty(i.exe_path)))
                        {
                            return new List<string> { "FAIL|not a list of rules" };
                        }
                        foreach (RuleItem item in items)
                        {
                            _rules[item.exe_path] = item.action == 1 ? 1 : 0;
                        }
                        return new List<string> { "OK" };

                    case "WIPE_RULES":
                        _rules.Clear();
                        return new List<string> { "OK" };

                    case "create_license_file":
                        return new List<string> { "FAIL|licence refused" };

                    default:
                        return new List<string> { "FAIL|unknown command" };
                }
            }
        }

        private static bool PassOnEvent(string line)
        {
            bool passed = false;
            lock (_eventClients)
            {
                foreach (StreamWriter client in _eventClients.ToList())
                {
                    try
                    {
                        client.WriteLine(line);
                        passed = true;
                    }
                    catch (IOException)
                    {
                        // That UI has gone; its writer still holds the line, so only the pipe is closed.
                        _eventClients.Remove(client);
                        client.BaseStream.Dispose();
                    }
                }
            }
            return passed;
        }

        private static void AppendCoreLog(string text)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalvoTia");
                Directory.CreateDirectory(dir);
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(dir, "citadel_core.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\n");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Core log not written: " + ex.Message);
            }
        }
    }
}
