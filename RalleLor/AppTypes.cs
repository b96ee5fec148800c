using System.Windows;
using System.Security.Principal;
using System.Net.Http;
using System.IO.Compression;
using H.NotifyIcon;
using Microsoft.Win32;

namespace RalleLor
{
    public enum AppMode
    {
        /// <summary>
        /// Values start at 1, so a default (zero) AppMode matches neither member.
        /// </summary>
        PublicRelease = 1,
        DevMode = 2
    }

    public static class UpdateConfig
    {
        /// <summary>
        /// Plain file names, not full paths.
        /// </summary>
        public const string VersionFile = "latest_version.txt";
        public const string ArchiveFile = "update.zip";
    }

    /// <summary>
    /// The reply of the activation and registration servers.
    /// </summary>
    public class CitadelActivationResult
    {
        public bool OperationResult { get; set; }
        public string? Error { get; set; }
    }

    public static class EnvironmentHelper
    {
        /// <summary>
        /// True when the process runs with a package identity, that is installed from an MSIX
        /// package; false otherwise, and never throws.
        /// </summary>
        public static bool IsRunningFromMsix()
        {
            try
            {
                return Windows.ApplicationModel.Package.Current != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
