using System;
using System.IO;
using System.Reflection;

namespace Common.Utilities
{
    /// <summary>
    /// Time-stamped lines appended to the running program's log file, from any thread.
    /// </summary>
    public static class Logging
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// In the temp folder, named after the program, e.g. vmcExtenderSetup.log.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(),
            (Assembly.GetEntryAssembly() ?? typeof(Logging).Assembly).GetName().Name + ".log");

        public static void WriteToLog(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }

        public static void ClearLog()
        {
            lock (logLock)
            {
                File.Delete(LogFile);
            }
        }
    }
}
