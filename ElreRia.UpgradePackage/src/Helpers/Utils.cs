/*
 * Appends timestamped error text to a per-day file in a log folder under the application base
 * directory, and logs an exception as its message followed by its stack trace.
 */
using System;
using System.IO;

namespace ElreRia.UpgradePackage.Helpers
{
    public static class Utils
    {
        public static void WriteExceptionLog(Exception ex)
        {
            WriteErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
        }

        public static void WriteErrorLog(string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            Directory.CreateDirectory(dir);
            // Every entry written on the same calendar day goes to the same file, and
            // CreateDirectory first makes the folder if it is missing.
            File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
