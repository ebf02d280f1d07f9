namespace Storage.Server.Services;

/// <summary>
/// Names of the other sign-in cookies that a sign-out clears and the OAuth 2.0 sign-in reads.
/// </summary>
public static partial class TokenResponseExtension
{
    /// <summary>Auth cookie of the earlier server's web client.</summary>
    public const string CsNameAuthCookie = "_CsAuth";

    /// <summary>Cookie with the access token that the outside identity provider issued.</summary>
    public const string MySchoolToken = "MySchoolToken";

    /// <summary>Cookie with an OAuth 2.0 access token to sign in with.</summary>
    public const string OAuthAccessToken = "OAuthAccessToken";

    /// <summary>Session cookie of the outside identity provider.</summary>
    public const string MySession = "MySession";
}
