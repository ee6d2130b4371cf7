/*
 * Appends one timestamped line per call, holding the level and the logging type's full name, to a
 * single Api.log under the log directory. Instances carry only that name, while one static lock
 * serializes appends across all of them. Any failure while building or writing a line is
 * swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Intuit.Jalrato.Esd.Client.Common.Utilities;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging
{
    /// <summary>
    /// Writes plain log lines, named after the logging class, to Api.log in the log file
    /// directory. Logging never throws.
    /// </summary>
    internal class ApiLogger
    {
        /// <summary>
        /// Static, so every logger shares one lock and lines from different threads of this process
        /// are not interleaved in the shared file.
        /// </summary>
        private static readonly object mSyncRoot = new object();
        private readonly string mName;

        private ApiLogger(string name)
        {
            mName = name;
        }

        internal static ApiLogger GetInstance(Type type)
        {
            return new ApiLogger(type.FullName);
        }

        internal void Method(MethodBase method, params object[] args)
        {
            // A null args array logs as no arguments, and null elements print as "null"; for
            // example, arguments 3 and null give "Name(3, null)".
            Write("DEBUG", method.Name + "(" + String.Join(", ", Array.ConvertAll(args ?? new object[0], a => a == null ? "null" : a.ToString())) + ")", null);
        }

        internal void Debug(string message) { Write("DEBUG", message, null); }

        internal void Info(string message) { Write("INFO", message, null); }

        internal void Warning(string message) { Write("WARN", message, null); }

        internal void Warning(string message, Exception ex) { Write("WARN", message, ex); }

        internal void Error(Exception ex) { Write("ERROR", ex.Message, ex); }

        internal void Error(string message) { Write("ERROR", message, null); }

        internal void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        /// <summary>
        /// Logs an error; without the stack trace when <paramref name="includeStackTrace"/> is false.
        /// </summary>
        internal void Error(string message, Exception ex, bool includeStackTrace)
        {
            // With includeStackTrace false, only the message is kept: "Failed" with an exception
            // message "timeout" logs "Failed: timeout" and no exception text.
            Write("ERROR", includeStackTrace ? message : message + ": " + ex.Message, includeStackTrace ? ex : null);
        }

        private void Write(string level, string message, Exception ex)
        {
            try
            {
                StringBuilder line = new StringBuilder();
                // The invariant culture keeps the local-time stamp in the same form whatever the
                // user's locale.
                line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                    .Append(' ').Append(level).Append(' ').Append(mName).Append(": ").Append(message);
                if (ex != null)
                {
                    // Appending the exception writes its ToString, which includes the stack trace.
                    line.Append(Environment.NewLine).Append(ex);
                }

                // Looked up on each write; inside the try, so a failure here is swallowed too.
                string directory = ClientDirectoryUtilities.GetLogFileDirectory();
                lock (mSyncRoot)
                {
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, "Api.log"), line.ToString() + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // A log that cannot be written must not fail the caller.
            }
        }
    }
}
