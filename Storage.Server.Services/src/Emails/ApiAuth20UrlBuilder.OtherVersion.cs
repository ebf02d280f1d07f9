using System;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Формирует ссылку входа через OAuth2-приложение для API-клиентов.
/// </summary>
public static class ApiAuth20UrlBuilder
{
    /// <summary>
    /// Путь стандартной точки входа приложения по технологии SSO
    /// для веб-клиентов.
    /// </summary>
    private const string SsoLoginPath = "/api/v1/sso/login?authServerClientId=";

    /// <summary>
    /// Формирует адрес входа приложения по идентификатору клиента.
    /// При отсутствии регистрации возвращает базовый адрес без изменений.
    /// </summary>
    /// <param name="host">
    /// Базовый адрес портала с протоколом (например, <c>https://host</c>).
    /// </param>
    /// <param name="clientId">
    /// Идентификатор клиента регистрации приложения.
    /// </param>
    /// <param name="secret">
    /// Секрет клиента регистрации. Нужен только для проверки наличия регистрации.
    /// </param>
    public static string Build(string host, string clientId, string secret)
    {
        // Both values must be non-blank to build a login link; otherwise host is returned as
        // given, even if null.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(secret))
        {
            return host;
        }

        // A trailing slash is trimmed so the path is not doubled, and clientId is escaped as data.
        // A null host yields a relative path.
        return (host?.TrimEnd('/') ?? string.Empty) + SsoLoginPath + Uri.EscapeDataString(clientId);
    }
}
