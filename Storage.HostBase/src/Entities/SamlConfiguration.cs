/*
 * Holds SAML settings whose defaults are set in the constructor and which JSON deserialization can
 * overwrite. One flag, IsSignAuthnRequest, is read through a lenient Newtonsoft converter, so a
 * boolean, a numeric string or an integer all become a bool.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;

namespace Storage.HostBase.Entities;

public sealed class SamlConfiguration
{
	/// <summary>
	/// Fields not assigned here keep their type defaults until deserialization fills them:
	/// SigningCertificateFileId and SigningCertificatePassword stay null, and IsSignAuthnRequest
	/// and CreateUser stay false.
	/// </summary>
	public SamlConfiguration()
	{
		SigningCertificateFile = "test.org.pfx";
		IdPMetadata            = "https://test.org/FederationMetadata/2007-06/FederationMetadata.xml";
		Issuer                 = "https://cddisk.test.org/saml2/Metadata";
		SignatureAlgorithm     = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
		// Both modes are kept as plain strings, and nothing in this class checks them against a
		// fixed set of values.
		CertificateValidationMode = "None";
		RevocationMode            = "NoCheck";

		// Способ фактической аутентификации для RP при взаимодействии с IDP:
		// urn:oasis:names:tc:SAML:2.0:ac:classes:Password — пароль передается в виде простого текста;
		// urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport — пароль передается по шифрованному протоколу.
		// https://docs.oasis-open.org/security/saml/v2.0/saml-authn-context-2.0-os.pdf
		AuthnContextClassRef = "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport";
	}

	public string IdPMetadata { get; set; }
	public string Issuer { get; set; }

	/// <summary>
	/// Поддерживаемые алгоритмы подписи:
	/// http://www.w3.org/2001/04/xmldsig-more#rsa-sha256
	/// http://www.w3.org/2001/04/xmldsig-more#rsa-sha512
	/// http://www.w3.org/2000/09/xmldsig#rsa-sha1
	/// </summary>
	public string SignatureAlgorithm { get; set; }

	public string SigningCertificateFile { get; set; }
	public string SigningCertificateFileId { get; set; }
	public string SigningCertificatePassword { get; set; }

	public string CertificateValidationMode { get; set; }
	public string RevocationMode { get; set; }

	/// <summary>
	/// With this converter, true, "true", "1" and 1 all deserialize to true.
	/// </summary>
	[JsonConverter(typeof(StringBooleanJsonConverter))]
	public bool IsSignAuthnRequest { get; set; }

	public string AuthnContextClassRef { get; set; }

	public bool CreateUser { get; set; }
}
/// <summary>
/// Only reading is lenient; every token type that is not understood maps to false rather than
/// throwing.
/// </summary>
sealed class StringBooleanJsonConverter : JsonConverter<bool>
{
    public override bool ReadJson(JsonReader reader, Type objectType, bool existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Boolean)
        {
            var value = reader.Value;
            // A Boolean token whose Value is not a bool yields false.
            return value is bool b && b;
        }

        if (reader.TokenType == JsonToken.String)
        {
            var stringValue = reader.Value?.ToString();
            // An empty or whitespace-only string counts as false.
            if (string.IsNullOrWhiteSpace(stringValue))
                return false;

            if (bool.TryParse(stringValue, out var parsedBool))
                return parsedBool;

            // A numeric string is treated like an integer: "0" gives false and "5" gives true,
            // while "yes" parses as neither and reaches the final return false.
            if (int.TryParse(stringValue, out var parsedInt))
                return parsedInt != 0;
        }

        if (reader.TokenType == JsonToken.Integer)
        {
            // Convert.ToInt32 throws OverflowException when the integer does not fit in an int,
            // for example 3000000000.
            var intValue = Convert.ToInt32(reader.Value);
            return intValue != 0;
        }

        if (reader.TokenType == JsonToken.Null)
            return false;

        // Floats, objects and any other tokens all fall through to false.
        return false;
    }

    /// <summary>
    /// Output is always a JSON boolean, so a value written here reads back through the Boolean
    /// branch.
    /// </summary>
    public override void WriteJson(JsonWriter writer, bool value, JsonSerializer serializer)
    {
        writer.WriteValue(value);
    }
}
