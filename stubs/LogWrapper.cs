// Stand-in for the LogWrapper logging library: Logger writes plain lines to a log file
// under the work folder's logs/ (SOSCore.SOSUtils.GetWorkFolder).
using System;
using System.IO;

namespace LogWrapper
{
    public static class Logger
    {
        private static readonly object s_lock = new object();

        public static void Debug(string message) { Write("DEBUG", message); }
        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        public static void Error(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }

        private static void Write(string level, string message)
        {
            try
            {
                string folder = Path.Combine(SOSCore.SOSUtils.GetWorkFolder(), "logs");
                lock (s_lock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "osri.log"),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // A log line that cannot be written is dropped, as a logger must never break its caller.
            }
        }
    }
}
