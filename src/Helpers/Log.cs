/*
 * Writes log lines of the form "yyyy-MM-dd HH:mm:ss [Severity] message" to a file named after the
 * current day, so each day's runs collect in one file.
 */
using System;
using System.IO;

namespace PrilaRen.Drivers.Helpers
{
    public enum LogSeverity
    {
        Info,
        Error
    }

    /// <summary>
    /// Appends timestamped lines to a daily log file under the user's local application data.
    /// </summary>
    public static class Log
    {
        public static readonly string LocalAppDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaRen.Drivers");
        public static readonly string LogFolder = Path.Combine(LocalAppDirectory, "Log");

        public static void Write(string message, LogSeverity severity)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, severity, message, Environment.NewLine);

            // AppendAllText creates the day's file when it is absent but not the folder, so
            // LogFolder has to exist before the first call.
            File.AppendAllText(Path.Combine(LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line);
        }

        public static void Write(Exception ex, string message)
        {
            // The exception text follows the message directly with no separator and is always
            // logged as Error.
            Write(message + ex, LogSeverity.Error);
        }
    }
}
