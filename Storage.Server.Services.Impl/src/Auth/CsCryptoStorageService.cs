using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.Auth;

/// <summary>
/// Encrypts stored secrets (mailbox passwords, link access data) and local-network cookies with
/// AES-GCM. The key is the SHA-256 of the "CsCryptoStorage:Key" setting, or of this host's machine
/// key when the setting is absent; values encrypted under one key only decrypt under the same key.
/// </summary>
public sealed class CsCryptoStorageService : ICsCryptoStorageService
{
    /// <summary> Setting that holds the secret the key is derived from. </summary>
    public const string KeySetting = "CsCryptoStorage:Key";

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const char CookieSeparator = '|';

    private readonly byte[] _key;

    public CsCryptoStorageService(IConfiguration configuration, IMachineKeyService machineKeyService)
    {
        ArgumentNullException.ThrowIfNull(machineKeyService);

        var secret = configuration?[KeySetting];
        if (string.IsNullOrWhiteSpace(secret))
        {
            secret = machineKeyService.GetMachineKey();
        }

        _key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }

    /// <summary>
    /// Base64 of nonce, tag and cipher text; null and empty values are returned as they are.
    /// </summary>
    public string Encrypt(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Reverses <see cref="Encrypt"/>; throws on a value that was not encrypted with this key.
    /// </summary>
    public string Decrypt(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return Encoding.UTF8.GetString(DecryptBytes(Convert.FromBase64String(value)));
    }

    /// <summary>
    /// URL-safe Base64 (no padding) of the encrypted "tenant|user|forwarded".
    /// </summary>
    public string EncryptCookie(int tenant, Guid userid, string forwarded)
    {
        var text = string.Join(CookieSeparator,
            tenant.ToString(CultureInfo.InvariantCulture),
            userid.ToString("N"),
            forwarded ?? string.Empty);
        var data = Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(text)));
        return data.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// The tenant, user and forwarded address of a cookie made by <see cref="EncryptCookie"/>;
    /// null for an empty, altered or foreign cookie.
    /// </summary>
    public DecryptCookieResponse DecryptCookie(string cookie)
    {
        if (string.IsNullOrWhiteSpace(cookie))
        {
            return null;
        }

        try
        {
            var data = cookie.Trim().Replace('-', '+').Replace('_', '/');
            data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
            var text = Encoding.UTF8.GetString(DecryptBytes(Convert.FromBase64String(data)));

            var parts = text.Split(CookieSeparator, 3);
            if (parts.Length != 3
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tenant)
                || !Guid.TryParseExact(parts[1], "N", out var userId))
            {
                return null;
            }

            return new DecryptCookieResponse
            {
                Tenant = tenant,
                UserId = userId,
                Forwarded = parts[2]
            };
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private byte[] EncryptBytes(byte[] plain)
    {
        var result = new byte[NonceSize + TagSize + plain.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    private byte[] DecryptBytes(byte[] data)
    {
        if (data.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The value is too short to be an encrypted value");
        }

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
