namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Unknown at 0 covers any OS not listed and is the default.
    /// </summary>
    public enum SystemOsFamily
    {
        Unknown,
        Debian,
        Ubuntu,
        Astra,
        Alt,
        RedOs,
        Windows
    }
}
