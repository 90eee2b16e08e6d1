using System;
using System.IO;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Appends timestamped lines to one log file. The plug-in and the viewer program both use it.
    /// </summary>
    public static class Logger
    {
        public enum LogLev
        {
            LogDebug,
            LogInformation,
            LogError
        }

        private static readonly object Gate = new object();

        public static string LogFolder { get; set; } = Path.GetTempPath();

        public static string LogFileName { get; set; } = "DalneNix.AutoCAD.StreetSmart_log.txt";

        /// <summary>
        /// Formats the message with the arguments, when there are any, and appends it to the log
        /// file. A failure to write is swallowed, so logging never breaks the caller.
        /// </summary>
        public static void LogAction(LogLev level, string format, params object[] args)
        {
            try
            {
                string message = args != null && args.Length > 0 ? string.Format(format, args) : format;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
                lock (Gate)
                {
                    File.AppendAllText(Path.Combine(LogFolder, LogFileName), line);
                }
            }
            catch (Exception)
            {
                // The log is best effort.
            }
        }
    }
}
