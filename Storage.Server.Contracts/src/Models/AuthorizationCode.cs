using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Oauth 2.0 код авторизации </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class AuthorizationCode
{
    /// <summary> Идентификатор кода авторизации </summary>
    public long Id { get; set; }

    /// <summary> Код </summary>
    public string? Code { get; set; }

    /// <summary> Идентификатор приложения клиента </summary>
    public string? ClientId { get; set; }

    /// <summary> Пользователь </summary>
    public long UserId { get; set; }

    /// <summary> Адрес для возврата токена </summary>
    public string? RedirectUri { get; set; }

    /// <summary> Challenge </summary>
    public string? CodeChallenge { get; set; }

    /// <summary> Challenge method </summary>
    public string? CodeChallengeMethod { get; set; }

    /// <summary> Scope </summary>
    public string? Scope { get; set; }

    /// <summary> Nonce (OIDC replay protection) </summary>
    public string? Nonce { get; set; }

    /// <summary> Timestamp </summary>
    public DateTime Timestamp { get; set; }
}
