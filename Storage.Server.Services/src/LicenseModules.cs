namespace Storage.Server.Services;

/// <summary>
/// Modules that a licence can grant separately; checked with <see cref="ILicenseService.IsAvailable"/>.
/// </summary>
[System.Flags]
public enum LicenseModules
{
    /// <summary>
    /// No module.
    /// </summary>
    None = 0,

    /// <summary>
    /// Opening documents in an outside editor over WOPI.
    /// </summary>
    WopiClient = 1
}
