namespace Storage.Server.Services.Impl.Auth;

using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Storage.Server.Contracts.Helpers;

/// <summary>
/// Pure validation helpers for the OAuth 2.0 code grant: client secret
/// comparison, HTTP Basic client authentication, and RFC 7636 PKCE
/// (S256 challenge verification).
/// </summary>
public static class OAuthClientSecurity
{
    public const string PkceMethodS256 = "S256";

    /// <summary>
    /// Client-secret comparison — delegates to <see cref="ClientSecretHasher"/>.
    /// </summary>
    public static Boolean SecretEquals(String expected, String actual)
        => ClientSecretHasher.Verify(expected, actual);

    /// <summary>
    /// True when the challenge is well-formed for the given method
    /// (43–128 chars of [A-Z a-z 0-9 - . _ ~]).
    /// </summary>
    public static Boolean IsValidChallenge(String codeChallenge, String codeChallengeMethod)
    {
        if (String.IsNullOrEmpty(codeChallenge))
        {
            return false;
        }

        // only S256 is supported
        if (!String.Equals(codeChallengeMethod, PkceMethodS256, StringComparison.Ordinal))
        {
            return false;
        }

        return IsPkceString(codeChallenge);
    }

    /// <summary>
    /// Verifies the PKCE code_verifier against the stored S256 challenge:
    /// method must be S256, lengths 43–128, BASE64URL(SHA256(verifier)) == challenge.
    /// </summary>
    public static Boolean VerifyPkce(String codeChallenge, String codeChallengeMethod, String codeVerifier)
    {
        if (!IsValidChallenge(codeChallenge, codeChallengeMethod))
        {
            return false;
        }

        if (String.IsNullOrEmpty(codeVerifier) || !IsPkceString(codeVerifier))
        {
            return false;
        }

        // The verifier has already passed IsPkceString, so it is pure ASCII and ASCII encoding
        // loses nothing.
        Byte[] digest = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        // Base64url without padding: a 32-byte digest always encodes to 43 characters, the minimum
        // challenge length.
        String encoded = Base64UrlEncoder.Encode(digest);

        // Fixed-time comparison, so the response time does not depend on how many leading
        // characters match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(encoded),
            Encoding.ASCII.GetBytes(codeChallenge));
    }

    /// <summary>
    /// Parses an HTTP "Authorization: Basic base64(client_id:client_secret)" header.
    /// </summary>
    public static Boolean TryParseBasicAuthorization(String header, out String clientId, out String clientSecret)
    {
        clientId = null;
        clientSecret = null;

        const String prefix = "Basic ";

        // The "Basic" scheme name matches case-insensitively, but exactly one space must follow
        // it.
        if (String.IsNullOrEmpty(header) || !header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        String decoded;

        try
        {
            // Trim drops stray whitespace after the scheme; bad base64 throws FormatException,
            // which is reported as false.
            Byte[] bytes = Convert.FromBase64String(header[prefix.Length..].Trim());
            decoded = Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            return false;
        }

        // Splits at the first colon, so the secret may contain colons but the client id may not.
        Int32 separator = decoded.IndexOf(':', StringComparison.Ordinal);

        // Zero rejects an empty client id, and -1 rejects a string with no colon.
        if (separator <= 0)
        {
            return false;
        }

        // Each part is form-decoded, '+' to space and then %XX, e.g. "my%3Aapp" gives "my:app".
        clientId = Uri.UnescapeDataString(decoded[..separator].Replace('+', ' '));
        clientSecret = Uri.UnescapeDataString(decoded[(separator + 1)..].Replace('+', ' '));

        // Both parts must be non-empty after decoding, even when the call returns false.
        return !String.IsNullOrEmpty(clientId) && !String.IsNullOrEmpty(clientSecret);
    }

    private static Boolean IsPkceString(String value)
    {
        // Accepts 43 to 128 characters inclusive; shorter or longer values fail before the
        // character check.
        if (value.Length is < 43 or > 128)
        {
            return false;
        }

        foreach (Char ch in value)
        {
            // Only the unreserved set A-Z, a-z, 0-9, '-', '.', '_' and '~' is allowed; any other
            // character fails.
            Boolean allowed = ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                || ch is '-' or '.' or '_' or '~';

            if (!allowed)
            {
                return false;
            }
        }

        return true;
    }
}
