namespace Storage.Server.Dal.Licenses;

/// <summary>Outcome of applying a license code.</summary>
public sealed class LicenseCodeApplyResponse
{
    /// <summary>
    /// ErrorMessage is declared non-nullable but has no initializer, so it can still be null.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Activate is a separate flag from Success on the same response.
    /// </summary>
    public bool Activate { get; set; }

    public bool Success { get; set; }
}
