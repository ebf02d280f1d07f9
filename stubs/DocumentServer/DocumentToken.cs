// Stand-in for the outside document server (not available here): the check of the JWT
// that the program signs with its files.docservice.secret (HS256, the JWT package's JwtEncoder). An empty secret is
// a valid HMAC key, so with both sides unset the token is still checked, with the empty key.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DocumentServer;

internal static class DocumentToken
{
    /// <summary>The token's claims when its signature and expiry hold, otherwise null and the reason.</summary>
    public static JsonObject? Verify(string token, string secret, out string reason)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            reason = "not a JWT";
            return null;
        }

        try
        {
            var header = JsonNode.Parse(Base64UrlDecode(parts[0])) as JsonObject;
            if (!string.Equals((string?)header?["alg"], "HS256", StringComparison.Ordinal))
            {
                reason = "algorithm is not HS256";
                return null;
            }

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64UrlDecode(parts[2])))
            {
                reason = "signature does not match the secret";
                return null;
            }

            var claims = JsonNode.Parse(Base64UrlDecode(parts[1])) as JsonObject;
            if (claims == null)
            {
                reason = "payload is no JSON object";
                return null;
            }

            if (claims["exp"] is JsonValue exp && exp.TryGetValue<long>(out var expires)
                && DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow)
            {
                reason = "token expired";
                return null;
            }

            reason = string.Empty;
            return claims;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            reason = e.Message;
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
