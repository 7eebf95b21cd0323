namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// Who started the program, as sent in the user agent.
    /// </summary>
    public enum TelemetryRequestInitiator
    {
        [InstallationTelemetryDescription("unknown")]
        Unknown
    }
}
