using System;
using System.IO;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    /// <summary>
    /// Appends timestamped lines with their level to the day's log file in LauncherSettings.LogsDir
    /// (the folder that "open logs folder" opens). It never throws: a failed write is dropped.
    /// </summary>
    public class LogService
    {
        private static readonly object Sync = new();

        /// <summary>
        /// The address is accepted as callers pass it; nothing is sent to it.
        /// </summary>
        public LogService(string apiUrl)
        {
        }

        public void Info(string message) => Write("INFO", message);

        public void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LauncherSettings.LogsDir);
                    var path = Path.Combine(LauncherSettings.LogsDir, $"launcher-{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
