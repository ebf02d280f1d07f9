using Newtonsoft.Json.Linq;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Общие хелперы для приема входящих callback-ов от сервера документов:
/// режим проверки JWT-токена, извлечение токена из заголовка <c>Authorization</c>
/// и чтение полезной нагрузки токена.
/// </summary>
public static class DocumentServerCallbackToken
{
    /// <summary>
    /// Ключ параметра режима JWT-проверки.
    /// </summary>
    public const string ModeSettingKey = "files.docservice.callbackTokenMode";

    public const string Required = "required";

    public const string Optional = "optional";

    public const string Disabled = "disabled";

    /// <summary>Нормализует значение параметра; пустое значение считается optional, неизвестное — required.</summary>
    public static string NormalizeMode(string value)
    {
        // A blank setting falls back to optional checking.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Optional;
        }

        string normalized = value.Trim();
        if (normalized.Equals(Optional, StringComparison.OrdinalIgnoreCase))
        {
            return Optional;
        }

        // Any unrecognized value, such as a typo, falls through to required, the strictest mode.
        return normalized.Equals(Disabled, StringComparison.OrdinalIgnoreCase)
            ? Disabled
            : Required;
    }

    private const string BearerPrefix = "Bearer ";

    /// <summary>Возвращает JWT из заголовка вида <c>Authorization: Bearer &lt;token&gt;</c>; иначе null.</summary>
    public static string GetBearerToken(string authorizationHeader)
    {
        // The scheme match ignores case, so "bearer x" is accepted. The single space after the
        // scheme is still required.
        if (string.IsNullOrWhiteSpace(authorizationHeader) ||
            !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string value = authorizationHeader.Substring(BearerPrefix.Length).Trim();
        // "Bearer" followed only by spaces yields null, not an empty token.
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Вскрывает полезную нагрузку JWT. Claims могут лежать как в корне токена,
    /// так и под обёрткой <c>payload</c>.
    /// </summary>
    public static T ReadPayload<T>(string decodedJson)
        where T : class
    {
        // Takes JSON that is already decoded and does no signature check. Invalid JSON throws from
        // Parse.
        JObject all = JObject.Parse(decodedJson);
        // "payload" is used only when it is an object. Any other value there falls back to reading
        // the root.
        JToken inner = all["payload"] as JObject ?? all;
        return inner.ToObject<T>();
    }
}
