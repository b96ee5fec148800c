using System.Windows;
using System.Security.Principal;
using System.Net.Http;
using System.IO.Compression;
using Hardcodet.Wpf.TaskbarNotification;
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
}
