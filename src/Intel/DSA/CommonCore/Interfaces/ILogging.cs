/*
 * Logging with three levels: error, information and warning. Every overload takes the reporting
 * Type, and callingMemberName is filled in by the compiler from the caller's member name, so
 * callers can leave it out. Only error and warning accept an Exception.
 */
using System;

namespace Intel.DSA.CommonCore.Interfaces
{
    /// <summary>
    /// Trace logging at three levels, each with an optional data string and exception.
    /// </summary>
    public interface ILogging
    {
        bool IsActive { get; }

        /// <summary>
        /// Passing a value for callingMemberName replaces the compiler-supplied name, as
        /// TelemetryNetworkController does with nameof.
        /// </summary>
        void TraceError(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceError(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceError(Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceError(Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        /// <summary>
        /// This overload and (string, string, Type) differ only in their second parameter, so a
        /// call passing a literal null there is ambiguous and does not compile.
        /// </summary>
        void TraceError(string message, Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceError(string message, Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceInformation(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceInformation(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceWarning(string message, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceWarning(string message, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceWarning(Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        void TraceWarning(string message, Exception ex, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        /// <summary>
        /// Warning has no (Exception, string, Type) form like error's. A warning with an exception
        /// and data goes through this overload with a message.
        /// </summary>
        void TraceWarning(string message, Exception ex, string data, Type type, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");
    }
}
