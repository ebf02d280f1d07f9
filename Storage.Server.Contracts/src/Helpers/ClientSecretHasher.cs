using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Contracts.Helpers;

/// <summary>
/// Хеширование клиентских секретов: хранится SHA-256 в Base64Url
/// с префиксом "sha256:".
/// </summary>
public static class ClientSecretHasher
{
    /// <summary>
    /// Stored hashes start with this prefix; values without it are treated as plain text.
    /// </summary>
    public const string Prefix = "sha256:";

    /// <summary>
    /// Является ли сохранённое значение хешем (начинается с префикса).
    /// </summary>
    public static bool IsHashed(string value)
    {
        return value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Значение для хранения: пустые и уже хешированные значения
    /// возвращаются без изменений, остальные хешируются.
    /// </summary>
    public static string ToStored(string secret)
    {
        // Empty and already hashed values pass through, so calling this again never hashes twice.
        if (string.IsNullOrEmpty(secret) || IsHashed(secret))
        {
            return secret;
        }

        return ComputeHash(secret);
    }

    /// <summary>
    /// Сравнение хешей за постоянное время; нехешированное сохранённое
    /// значение перед сравнением хешируется.
    /// </summary>
    public static bool Verify(string stored, string provided)
    {
        // An empty stored or provided secret never verifies.
        if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(provided))
        {
            return false;
        }

        // Plain stored values are hashed here, so older plain records still verify.
        var storedHash = IsHashed(stored) ? stored : ComputeHash(stored);

        // Both sides are fixed-length prefixed hashes, so the comparison time does not depend on
        // where they differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(storedHash),
            Encoding.ASCII.GetBytes(ComputeHash(provided)));
    }

    /// <summary>
    /// Новый секрет: 32 случайных байта в Base64Url.
    /// </summary>
    public static string Generate() => ToBase64Url(RandomNumberGenerator.GetBytes(32));

    private static string ComputeHash(string secret)
    {
        return Prefix + ToBase64Url(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
    }

    private static string ToBase64Url(byte[] bytes)
    {
        // 32 bytes encode to 44 Base64 characters; dropping the padding leaves 43 URL-safe
        // characters.
        return Convert.ToBase64String(bytes)
               .TrimEnd('=')
               .Replace('+', '-')
               .Replace('/', '_');
    }
}
