/*
 * LoggingHelper implements ILogging by sending every TraceError, TraceInformation and TraceWarning
 * overload to one private Log method. Log builds a single line from the type name, message, data
 * and exception, then passes it to HelperMethods.LogMessage. That call writes to the file chosen
 * by HelperMethods.SetLogFile, or to the console if SetLogFile was never called. The severity is
 * not written, so errors, warnings and information look the same in the output. The
 * CallerMemberName values are not used, and the event-log, save and Initialize methods have empty
 * bodies.
 */
namespace DSAUninstaller
{
    using Intel.DSA.CommonCore.Interfaces;
    using System;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// A logging helper that writes trace messages through HelperMethods.LogMessage.
    /// </summary>
    public class LoggingHelper : ILogging, IDisposable
    {
        /// <summary>
        /// Always reports logging as active, whatever Initialize or Dispose has done.
        /// </summary>
        bool ILogging.IsActive => true;

        public LoggingHelper()
        {
        }

        /// <summary>
        /// Nothing to release, because each write goes through LogMessage, which appends to the
        /// file with File.AppendAllText on every call.
        /// </summary>
        public void Dispose()
        {
        }

        #region Extra Methods For Future Logging

        /// <summary>
        /// Ignores all its arguments; the log location is set only by HelperMethods.SetLogFile.
        /// </summary>
        public void Initialize(string logDirectory, string fileName = null, bool sharedLog = false, bool rollingLogs = true)
        {
        }

        public void SaveLogFile(string contents, string fileName)
        {
        }

        public void SaveLogFile(XmlDocument document, string fileName)
        {
        }

        public void SaveLogFileNoBackup(string contents, string fileName)
        {
        }

        public void WriteErrorToEventLog(string errorMessage, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
        }

        public void WriteInfoToEventLog(string infoMessage, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
        }

        public void WriteWarningToEventLog(string warningMessage, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
        }

        #endregion Extra Methods For Future Logging

        #region ILogging

        /// <summary>
        /// Each overload maps its own arguments onto Log by position and passes null for the parts
        /// it lacks; Log leaves null or empty parts out of the line.
        /// </summary>
        public void TraceError(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, null, null);
        }

        public void TraceError(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, data, null);
        }

        public void TraceError(Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, null, null, ex);
        }

        public void TraceError(Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, null, data, ex);
        }

        public void TraceError(string message, Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, null, ex);
        }

        public void TraceError(string message, Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, data, ex);
        }

        public void TraceInformation(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, null, null);
        }

        public void TraceInformation(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, data, null);
        }

        public void TraceWarning(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, null, null);
        }

        public void TraceWarning(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, data, null);
        }

        public void TraceWarning(Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, null, null, ex);
        }

        public void TraceWarning(string message, Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, null, ex);
        }

        public void TraceWarning(string message, Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            Log(type, message, data, ex);
        }

        /// <summary>
        /// Logs the type name followed by the message, any optional data and the exception.
        /// </summary>
        /// <param name="type">The type that is logging.</param>
        /// <param name="message">The information to save.</param>
        /// <param name="data">The additional, optional data.</param>
        /// <param name="ex">The exception to log.</param>
        private void Log(Type type, string message = null, string data = null, Exception ex = null)
        {
            // The empty catch means a logging call never throws to its caller, even when building
            // the line fails.
            try
            {
                var builder = new StringBuilder();
                // The type comes first, followed by a colon. For example, type System.String with
                // message "Start" and no data or exception gives "System.String: Start". A null
                // type gives an empty name, so the line starts with ":".
                builder.Append($"{type}:");
                if (!string.IsNullOrEmpty(message))
                {
                    builder.Append(" " + message);
                }

                if (!string.IsNullOrEmpty(data))
                {
                    builder.Append(" " + data);
                }

                if (ex != null)
                {
                    // The exception is added through its ToString output, which includes the stack
                    // trace, so one entry can cover several lines in the log.
                    builder.Append($" {ex}");
                }

                // LogMessage adds the date, time and offset in front of this text, separated by a
                // tab.
                HelperMethods.LogMessage(builder.ToString());
            }
            catch
            {
            }
        }

        #endregion ILogging
    }
}
