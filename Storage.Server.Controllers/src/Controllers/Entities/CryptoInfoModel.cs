/*
 * Holds a base64 public key string and a Jwk object of unspecified shape.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CryptoInfoModel
{
	public string PublicKeyBase64 { get; set; }

	public object Jwk { get; set; }
}
