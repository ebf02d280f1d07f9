using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services;

/// <summary>
/// Auth cookie helpers. The cookie holds the token record (auth token, refresh token, user id,
/// expiry, type) as JSON, encrypted with AES-GCM and written as URL-safe base64, so its value is
/// always longer than a bare 36-character auth token.
/// </summary>
public static partial class TokenResponseExtension
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static byte[]? _key;

    /// <summary>
    /// Secret the cookie key is derived from; set by the start from its settings. While unset, a
    /// random key is made once per process, so cookies written before a restart no longer open.
    /// </summary>
    public static string? CookieSecret
    {
        set => _key = string.IsNullOrEmpty(value) ? null : SHA256.HashData(Encoding.UTF8.GetBytes(value));
    }

    private static byte[] Key => _key ??= RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Reads the token record from an auth cookie value; null for an empty value.
    /// </summary>
    public static AuthTokenEntity? GetAuthTokenEntity(this string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        return JsonConvert.DeserializeObject<AuthTokenEntity>(value.Decrypt());
    }

    /// <summary>
    /// The cookie value of a token record.
    /// </summary>
    public static string Encrypt(this AuthTokenEntityBase token)
    {
        ArgumentNullException.ThrowIfNull(token);

        return JsonConvert.SerializeObject(token).Encrypt();
    }

    /// <summary>
    /// Encrypts the text (AES-GCM, random nonce) into URL-safe base64.
    /// </summary>
    public static string Encrypt(this string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var plain = Encoding.UTF8.GetBytes(value);
        var result = new byte[NonceSize + TagSize + plain.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));

        return Convert.ToBase64String(result).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Opens a text made by <see cref="Encrypt(string)"/>; a changed or foreign value throws
    /// <see cref="CryptographicException"/> or <see cref="FormatException"/>.
    /// </summary>
    public static string Decrypt(this string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var base64 = value.Trim().Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        var data = Convert.FromBase64String(base64);
        if (data.Length < NonceSize + TagSize)
            throw new CryptographicException("Value is too short");

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);

        return Encoding.UTF8.GetString(plain);
    }
}
