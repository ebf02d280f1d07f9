namespace Storage.Server.Services.Impl;

/// <summary>
/// Licence file (license.lic) as read by <see cref="LicenseService"/>: a JSON object whose
/// "signature" member holds the hex RSA signature of the rest of the file.
/// </summary>
internal sealed class License
{
	/// <summary>
	/// Hex-encoded signature of the file text without this member.
	/// </summary>
	public string signature { get; set; }
}
