namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// Answer of the KeyCloak token endpoint (OAuth 2.0, RFC 6749 section 5.1). Property names are
/// the JSON member names, so renaming one stops that field from being filled.
/// </summary>
public sealed class EtdAccessToken
{
	public string access_token { get; set; }

	/// <summary>
	/// Lifetime of the access token in seconds.
	/// </summary>
	public int expires_in { get; set; }

	public string scope { get; set; }

	public string token_type { get; set; }
}
