/*
 * Loads the active SAML2 auth configuration from the repository and turns its JSON text into a
 * case-insensitive key/value map, along with the stored certificate, password and timestamp.
 * Repository and parse failures are logged and reported as null, so callers get no exception from
 * this service. Settings come from a nested "Saml2" object when one exists and from the root
 * object otherwise. Values are flattened to one level of scalars, and any "Saml2:" key prefix is
 * stripped.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.Auth;

public sealed class AuthConfigurationService : IAuthConfigurationService
{
    private readonly IAuthConfigurationRepository _repository;
    private readonly ILogger _logger;
    /// <summary>
    /// Stripped from setting keys so that a prefixed key such as "Saml2:X" and a plain "X" land on
    /// the same entry.
    /// </summary>
    private const string Saml2Prefix = "Saml2:";

    public AuthConfigurationService(IAuthConfigurationRepository repository, ILoggerFactory loggerFactory)
    {
        _repository = repository;
        _logger = loggerFactory.CreateLogger<AuthConfigurationService>();
    }

    public Saml2AuthConfiguration GetActiveSaml2()
    {
        Dal.Auth.Entities.AuthConfiguration entity;
        try
        {
            entity = _repository.GetActiveByType(AuthConfigurationType.Saml2);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось получить Saml2-конфигурацию из БД");
            // A repository failure is logged and treated the same as having no active
            // configuration.
            return null;
        }

        if (entity == null)
        {
            return null;
        }

        try
        {
            // ParseSettings throws JsonException on malformed text, and the catch below turns that
            // into null.
            Dictionary<string, string> settings = new Dictionary<string, string>(ParseSettings(entity.Json), StringComparer.OrdinalIgnoreCase);
            return new Saml2AuthConfiguration
            {
                Saml2 = settings,
                Pfx = entity.Pfx,
                PfxPassword = entity.PfxPassword,
                Timestamp = entity.Timestamp
            };
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Некорректный JSON Saml2-конфигурации с Id={Id}", entity.Id);
            return null;
        }
    }

    private static Dictionary<string, string> ParseSettings(string json)
    {
        // Empty or whitespace JSON yields no settings rather than a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        using JsonDocument document = JsonDocument.Parse(json);
        // A root that is an array or a scalar yields no settings.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        JsonElement root = document.RootElement;
        // The nested section wins when present, so {"Saml2":{"A":"1"}} and {"A":"1"} both give
        // A=1.
        if (TryGetPropertyIgnoreCase(root, "Saml2", out JsonElement saml2Section) &&
            saml2Section.ValueKind == JsonValueKind.Object)
        {
            return NormalizeSettings(ReadFlatSettings(saml2Section));
        }

        return NormalizeSettings(ReadFlatSettings(root));
    }

    private static Dictionary<string, string> ReadFlatSettings(JsonElement element)
    {
        Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Nested objects and arrays are skipped, so only one level is kept. JSON null becomes
            // a null value, and numbers and booleans become their string form.
            if (property.Value.ValueKind == JsonValueKind.Object || property.Value.ValueKind == JsonValueKind.Array)
            {
                continue;
            }

            settings[property.Name] = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.ToString();
        }

        return settings;
    }

    private static Dictionary<string, string> NormalizeSettings(Dictionary<string, string> settings)
    {
        Dictionary<string, string> normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in settings)
        {
            // Blank keys are dropped.
            if (string.IsNullOrWhiteSpace(pair.Key))
            {
                continue;
            }

            string key = pair.Key;
            // The prefix test ignores case, so "saml2:Foo" becomes "Foo". When both forms exist,
            // the one enumerated last overwrites the other.
            if (key.StartsWith(Saml2Prefix, StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring(Saml2Prefix.Length);
            }

            normalized[key] = pair.Value;
        }

        return normalized;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        // This is a linear scan because JsonElement.TryGetProperty matches names case-sensitively.
        // The first case-insensitive match wins.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
