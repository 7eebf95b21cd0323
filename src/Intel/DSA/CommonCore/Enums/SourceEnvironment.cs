namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The telemetry environment. The settings hold the member's number as text.
    /// </summary>
    public enum SourceEnvironment
    {
        Production = 0,
        Dev,
        Qa,
        Staging
    }
}
