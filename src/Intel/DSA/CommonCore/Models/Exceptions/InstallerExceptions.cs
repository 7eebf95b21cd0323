using System;

namespace Intel.DSA.CommonCore.Models.Exceptions
{
    /// <summary>
    /// The single-instance mutex was created by this process, yet could not be acquired in time.
    /// </summary>
    public class NewMutexTimeoutException : Exception
    {
        public NewMutexTimeoutException() : base("Timed out waiting for the newly created mutex")
        {
        }
    }

    /// <summary>
    /// The installer could not be started or waited for; the cause is the inner exception.
    /// </summary>
    public class RunInstallException : Exception
    {
        public RunInstallException(Exception innerException) : base("Failed to run the installer", innerException)
        {
        }
    }

    public class RunningInstallersException : Exception
    {
        public RunningInstallersException() : base("Other installers are still running")
        {
        }
    }

    public class ServiceHelperFileNotFoundException : Exception
    {
        public ServiceHelperFileNotFoundException(string message) : base(message)
        {
        }
    }
}
