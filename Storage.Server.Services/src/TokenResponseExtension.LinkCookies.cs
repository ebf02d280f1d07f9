namespace Storage.Server.Services;

/// <summary>
/// Name of the cookie that holds the shared links whose password the visitor has entered.
/// </summary>
public static partial class TokenResponseExtension
{
    /// <summary>Cookie with the validated shared-link scopes (ISharedLinkAccessService.CreateValidatedCookieValue).</summary>
    public const string UtmHash = "UtmHash";
}
