/*
 * Appends timestamped lines to one log file per local calendar day, named
 * AutoGuardado-yyyy-MM-dd.log, in the logs directory. Info and Error both go through Write. Write
 * adds the exception's full text on the following lines and swallows any failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AutoGuardadoRevit.Infrastructure
{
    internal static class Logger
    {
        /// <summary>
        /// One lock serializes writes from all threads in the process, so entries do not
        /// interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                lock (SyncRoot)
                {
                    // The folder is created on every write, so a logs folder deleted while running
                    // is recreated.
                    Directory.CreateDirectory(AppPaths.LogsDirectory);
                    // The file name uses local time, so an entry written after midnight goes to
                    // the next day's file.
                    string path = Path.Combine(
                        AppPaths.LogsDirectory,
                        "AutoGuardado-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

                    StringBuilder builder = new StringBuilder();
                    builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    builder.Append(" [");
                    builder.Append(level);
                    builder.Append("] ");
                    builder.Append(message ?? string.Empty);
                    if (exception != null)
                    {
                        builder.AppendLine();
                        builder.Append(exception.ToString());
                    }
                    builder.AppendLine();

                    File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never interrupt Revit or add-in initialization.
            }
        }
    }
}
