namespace Storage.Server.Services.Impl.Auth.Etd;

/// <summary>
/// User info as the KeyCloak userinfo endpoint returns it (OpenID Connect claims). Property names
/// are the JSON claim names, so renaming one stops that field from being filled.
/// </summary>
public sealed class EtdUserInfo
{
	public string sub { get; set; }

	public string preferred_username { get; set; }

	public string given_name { get; set; }

	public string middle_name { get; set; }

	public string family_name { get; set; }

	public string email { get; set; }

	public bool email_verified { get; set; }

	public string gender { get; set; }

	public string locale { get; set; }

	/// <summary>
	/// Identifier of the user in the ESIA state sign-in service.
	/// </summary>
	public string esiaIdentifier { get; set; }
}
