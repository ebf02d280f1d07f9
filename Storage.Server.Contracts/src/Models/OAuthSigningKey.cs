using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Открытый ключ подписи OIDC QR-bundle </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class OAuthSigningKey
{
    /// <summary> Уникальный идентификатор ключа </summary>
    public string? Kid { get; set; }

    /// <summary> Алгоритм (Ed25519 по умолчанию) </summary>
    public string? Alg { get; set; }

    /// <summary> Публичный JWK </summary>
    public string? PublicJwk { get; set; }

    /// <summary> Время создания в формате UTC </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary> Время отзыва (если ключ ротирован) </summary>
    public DateTime? RetiredAt { get; set; }
}
