using Intel.DSA.CommonCore.Enums;

namespace Intel.DSA.CommonCore.Interfaces
{
    /// <summary>
    /// Reads the telemetry settings of the installed product.
    /// </summary>
    public interface ISettingsRead
    {
        bool GetDataEnvironmentFlag();

        SourceEnvironment GetSourceEnvironment();
    }
}
