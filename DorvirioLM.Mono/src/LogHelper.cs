using System;
using System.Runtime.InteropServices;

namespace DorvirioLM.Mono
{
    /// <summary>
    /// The log sink of the WelveRa service under Mono, loaded by path so that the service needs no
    /// Mono-only reference on Windows. Writes each line to syslog with the daemon facility.
    /// </summary>
    public static class LogHelper
    {
        private const int LOG_PID = 0x01;
        private const int LOG_DAEMON = 3 << 3;
        private const int LOG_ERR = 3;
        private const int LOG_WARNING = 4;
        private const int LOG_INFO = 6;

        [DllImport("libc")]
        private static extern void openlog(IntPtr ident, int option, int facility);

        [DllImport("libc")]
        private static extern void syslog(int priority, string format, string message);

        static LogHelper()
        {
            // openlog keeps the pointer, so the identity string is never freed.
            openlog(Marshal.StringToHGlobalAnsi("WelveRa"), LOG_PID, LOG_DAEMON);
        }

        /// <summary>
        /// Severity follows the prefix as in WelveRa.LogEntry: "[ERROR]", "[WARN]", else info.
        /// </summary>
        public static void Log(string str)
        {
            int level = LOG_INFO;
            if (str.StartsWith("[ERROR]"))
            {
                level = LOG_ERR;
            }
            else if (str.StartsWith("[WARN]"))
            {
                level = LOG_WARNING;
            }

            syslog(LOG_DAEMON | level, "%s", str);
        }
    }
}
