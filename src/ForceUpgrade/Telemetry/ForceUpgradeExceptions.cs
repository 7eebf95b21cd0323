/*
 * Exception types that add no members of their own. Each derives straight from Exception and
 * carries at most a message, so the type alone tells one step or outcome from another.
 * TelemetryController.RecordException writes the exception's type and Message into one event
 * string, so renaming any of these classes changes the text that reaches telemetry.
 */
using System;

namespace ForceUpgrade.Telemetry
{
    // The exceptions ForceUpgrade records through TelemetryController; each names a step or outcome.

    public class ForceUpgradeInitiated : Exception
    {
        /// <summary>
        /// With no message argument, Message is Exception's default text, so the recorded event
        /// carries no step-specific detail beyond the type name.
        /// </summary>
        public ForceUpgradeInitiated()
        {
        }
    }

    public class ForceUpgradeFatalUncaughtException : Exception
    {
        /// <summary>
        /// The message is the only detail that reaches the event besides the type, so it should say
        /// what failed.
        /// </summary>
        public ForceUpgradeFatalUncaughtException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeFailedToNotifyException : Exception
    {
        public ForceUpgradeFailedToNotifyException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeFailedToNotifyWithButtonException : Exception
    {
        /// <summary>
        /// Used when there is nothing to add, in which case Message falls back to Exception's
        /// default text; the string overload below puts the caller's detail into the event instead.
        /// </summary>
        public ForceUpgradeFailedToNotifyWithButtonException()
        {
        }

        public ForceUpgradeFailedToNotifyWithButtonException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeFailedToNotifyFallbackException : Exception
    {
        /// <summary>
        /// Same choice as above: no argument gives Exception's default Message, and the string
        /// overload puts the caller's text into the event.
        /// </summary>
        public ForceUpgradeFailedToNotifyFallbackException()
        {
        }

        public ForceUpgradeFailedToNotifyFallbackException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeFailedToDetermineAppRegistrationException : Exception
    {
        public ForceUpgradeFailedToDetermineAppRegistrationException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeInstallerAlreadyRunningException : Exception
    {
        public ForceUpgradeInstallerAlreadyRunningException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeKillProcessFailedException : Exception
    {
        public ForceUpgradeKillProcessFailedException(string message) : base(message)
        {
        }
    }

    public class ForceUpgradeKillRunningInstallersFailedException : Exception
    {
        public ForceUpgradeKillRunningInstallersFailedException(string message) : base(message)
        {
        }
    }

    public class UninstallViaUpgradeCodeFailedException : Exception
    {
        public UninstallViaUpgradeCodeFailedException(string message) : base(message)
        {
        }
    }

    public class UninstallViaUpgradeAndProductCodeFailedException : Exception
    {
        public UninstallViaUpgradeAndProductCodeFailedException(string message) : base(message)
        {
        }
    }

    public class UninstallViaDisplayNameFailedException : Exception
    {
        public UninstallViaDisplayNameFailedException(string message) : base(message)
        {
        }
    }

    public class UninstallViaOrphanedProductCodesFailedException : Exception
    {
        public UninstallViaOrphanedProductCodesFailedException(string message) : base(message)
        {
        }
    }

    public class UninstallViaOrphanedDependenciesFailedException : Exception
    {
        public UninstallViaOrphanedDependenciesFailedException(string message) : base(message)
        {
        }
    }
}
