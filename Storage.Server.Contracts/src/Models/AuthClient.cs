using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary> Oauth 2.0 клиент приложения </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class AuthClient
{
    /// <summary> Наименование приложения </summary>
    public string? Name { get; set; }

    /// <summary> Идентификатор </summary>
    public long Id { get; set; }

    /// <summary> Идентификатор приложения </summary>
    public string? ClientId { get; set; }

    /// <summary> Секрет приложения </summary>
    public string? ClientSecret { get; set; }

    ///<summary> Список адресов возврата пользователя для oauth-приложения</summary>
    public string? ValidRedirectUrisJson { get; set; }

    ///<summary> Адрес перенаправления пользователя</summary>
    public string? RedirectUrl { get; set; }

    /// <summary> Ключ приложения </summary>
    public string? ApplicationKey { get; set; }

    /// <summary> Timestamp </summary>
    public DateTime Timestamp { get; set; }

    /// <summary> Тип клиента OAuth 2.0 </summary>
    public AuthClientType ClientType { get; set; }

    /// <summary> Обязательность использования PKCE для authorization_code flow </summary>
    public bool RequirePkce { get; set; }

    /// <summary> Разрешить использование grant_type=password для этого клиента (публичных) </summary>
    public bool AllowPasswordGrant { get; set; } = true;

    /// <summary> JSON-массив идентификаторов ролей, allowed для этого клиента (publics) </summary>
    public string? AllowedRoleIdsJson { get; set; }

    /// <summary> Список разрешённых scopes через пробел для этого клиента (publics) </summary>
    public string? AllowedScopes { get; set; }

}
