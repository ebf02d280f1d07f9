/*
 * Checks for a license file beside the application and verifies its RSA signature, caching the
 * license once it passes so later calls skip the file. The signed payload is rebuilt from the file
 * text itself: the signature value and its emptied JSON property are cut out, and the remaining
 * UTF-8 bytes are hashed with SHA-1 and checked against the hex-decoded signature.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl;

public sealed class LicenseService : ILicenseService
{
	/// <summary>
	/// Initializes a new instance of the <see cref="LicenseService"/> class.
	/// </summary>
	public LicenseService(ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory?.CreateLogger<LicenseService>();
	}

	/// <summary>
	/// See <see cref="ILicenseService.IsAvailable(LicenseModules)"/>
	/// </summary>
	public bool IsAvailable(LicenseModules modules)
	{
		return true;
	}

	/// <summary>
	/// See <see cref="ILicenseService.IsValid"/>
	/// </summary>
	public bool IsValid()
	{
		// Only a verified license is cached, so a failed check rereads the file on every call.
		if (_license != null)
		{
			return true;
		}

		string licenseFileName = "license.lic";
		string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, licenseFileName);
		if (!File.Exists(path))
		{
			_logger?.LogError("File not found {Path}", path);
			return false;
		}

		string text = File.ReadAllText(path, Encoding.UTF8);

		var license = JsonConvert.DeserializeObject<License>(text);

		if(license == null)
		{
			_logger?.LogError("License file corrupted {Path}", path);
			return false;
		}

		if (string.IsNullOrEmpty(license.signature))
		{
			_logger?.LogError("signature is empty " + path);
			return false;
		}		
			
		// Removing the signature value and then the literal ,"signature":"" means the signer must
		// have hashed exactly the same JSON text without the signature property, byte for byte,
		// including whitespace and property order.
		text = text.Replace(license.signature, "");
		text = text.Replace(license.signature, "");
		text = text.Replace(",\"signature\":\"\"", "");

		byte[] datas = Encoding.UTF8.GetBytes(text);
		byte[] signBytes = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(license.signature);
		// The key is parsed with BouncyCastle, and its modulus and exponent are copied as unsigned
		// big-endian bytes into the RSAParameters that the .NET RSA provider imports.
		var publicKeyParameters = (RsaKeyParameters)PublicKeyFactory.CreateKey(GetPublicKey());
		var publicKeyParamters = new System.Security.Cryptography.RSAParameters
		{
			Modulus = publicKeyParameters.Modulus.ToByteArrayUnsigned(),
			Exponent = publicKeyParameters.Exponent.ToByteArrayUnsigned()
		};
		using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
		{
			rsa.ImportParameters(publicKeyParamters);
			var sha1 = new System.Security.Cryptography.SHA1Managed();
			byte[] hash = sha1.ComputeHash(datas);
			if (rsa.VerifyHash(hash,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"),signBytes))
			{
				_license = license;
				return true;
			}
		}
		_logger?.LogError("License is not valid {LicenseFile}", licenseFileName);
		return false;
	}

	private static byte[] GetPublicKey()
	{
		return Org.BouncyCastle.Utilities.Encoders.Base64.Decode("");
	}

	private readonly ILogger _logger;
	private License _license;
}
