/*
 * Turns a stored access token into the connection model that describes one session.
 * ResolveCurrentToken may swap the caller's token for its stored copy, and Map then compares each
 * listed token against it. Map reads connection details from the token's Ip field, which holds
 * either connection JSON or a bare address. It fills gaps from an optional Device record,
 * normalises the client, OS, platform and IP values, and works out the current and closable flags.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Services.Impl;

public static class ConnectionModelMapper
{
    /// <summary>
    /// Matches a whole browser string: a name from the fixed list, then optionally whitespace and a
    /// version that starts with a digit. Group 1 is the name and group 2 the version, so a listed
    /// name followed by " 118.0" yields "118.0" in group 2.
    /// </summary>
    private static readonly Regex BrowserPattern = new(
        "^(Chrome|Chrome Mobile|Firefox|Firefox Mobile|Safari|Mobile Safari|Edge|Edge Mobile|Opera|Opera Mobile|IE|Samsung Internet|Yandex Browser)(?:\\s+(\\d[\\d.]*))?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Only a session-manageable token with a positive Id and no ConnectionId is reloaded from the
    /// repository. Every other token, including null, comes back unchanged, and so does a token the
    /// repository can't find. Map matches tokens by ConnectionId as well as Id, so the stored copy
    /// is what it compares against.
    /// </summary>
    public static AccessToken ResolveCurrentToken(IAccessTokenRepository repository, AccessToken currentToken)
    {
        if (currentToken == null || currentToken.Id <= 0 || currentToken.ConnectionId is not null || !currentToken.CanManageAsSession)
        {
            return currentToken;
        }

        return repository.Get(currentToken.Id) ?? currentToken;
    }

    public static ConnectionModel Map(
        AccessToken token,
        AccessToken? currentToken,
        Device? device = null,
        DateTime? sessionStartedAt = null,
        DateTime? absoluteExpiresAt = null)
    {
        // Context stays null for plain-address tokens and for JSON that fails to parse, and every
        // later step falls back to token or device fields.
        ApiContext? context = null;
        if (token.Ip?.TrimStart().StartsWith("{", StringComparison.Ordinal) == true)
        {
            try
            {
                context = JsonConvert.DeserializeObject<ApiContext>(token.Ip);
            }
            catch (JsonException)
            {
                // Legacy token formats may contain a plain IP address instead of connection JSON.
            }
        }

        var normalizedIp = context?.Ip ?? token.Ip;
        // Anything that doesn't parse as an IP address, such as unparsed JSON text, becomes null;
        // a valid address is re-emitted in IPAddress's canonical text form.
        string? ip = System.Net.IPAddress.TryParse(normalizedIp, out var parsedIp)
            ? parsedIp.ToString()
            : null;

        var match = BrowserPattern.Match(context?.Browser ?? string.Empty);
        var clientType = match.Success ? ConnectionClientType.Browser : ConnectionClientType.Unknown;
        var normalizedOs = context?.Os;
        // An OS of "Other" from the context counts as missing, so the device's OsVersion is tried
        // instead.
        if (string.IsNullOrWhiteSpace(normalizedOs) || normalizedOs.Equals("Other", StringComparison.OrdinalIgnoreCase))
        {
            normalizedOs = device?.OsVersion;
        }

        // Placeholder values from either source are cleared, so Os is either a real value or null.
        if (string.IsNullOrWhiteSpace(normalizedOs) || new[] { "Other", "Unknown", "empty" }.Contains(normalizedOs, StringComparer.OrdinalIgnoreCase))
        {
            normalizedOs = null;
        }

        var platform = normalizedOs.ClassifyPlatform(context?.UserAgent);
        // When classification gives Other but the device type is one of the three mobile kinds,
        // the platform is forced to Mobile.
        if (platform == DeviceKindType.Other
            && device?.Type is DeviceType.MobileHuawei or DeviceType.MobileIOS or DeviceType.MobileAndroid)
        {
            platform = DeviceKindType.Mobile;
        }

        // A token is current if it is the caller's own token by Id, or if both share the same
        // non-null ConnectionId.
        var isCurrent = currentToken is not null
            && (currentToken.Id == token.Id || (token.ConnectionId.HasValue && token.ConnectionId == currentToken.ConnectionId));

        // A version captured from the browser string wins over the device's ClientVersion, and a
        // blank result is stored as null.
        var clientVersion = match.Success && match.Groups[2].Success
            ? match.Groups[2].Value
            : device?.ClientVersion;
        // Blank parts are dropped and exact duplicates collapse. So an OS equal to the browser
        // string appears once, and if all three parts are blank, SystemName becomes null.
        var systemName = string.Join(", ", new[] { normalizedOs, context?.Browser, token.SystemName }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct());

        return new ConnectionModel
        {
            Id = token.Id,
            ConnectionId = token.ConnectionId,
            Source = token.Source,
            ClientType = clientType,
            ClientName = match.Success ? match.Groups[1].Value : null,
            ClientVersion = string.IsNullOrWhiteSpace(clientVersion) ? null : clientVersion,
            Os = normalizedOs,
            Platform = platform,
            Ip = ip,
            Protocols = token.Protocols,
            AbsoluteExpiresAt = absoluteExpiresAt ?? token.SessionAbsoluteExpiresAt,
            StartedAt = sessionStartedAt is null ? (DateTime?)null : DateTime.SpecifyKind(sessionStartedAt.Value, DateTimeKind.Utc),
            Date = DateTime.SpecifyKind(sessionStartedAt ?? token.Timestamp, DateTimeKind.Utc),
            IsCurrent = isCurrent,
            IsOwner = isCurrent,
            CanClose = token.CanCloseConnection && !isCurrent,
            Application = token.ApplicationKey is not null || token.ApplicationName is not null
                ? new ConnectionApplicationModel
                {
                    Id = token.ApplicationId,
                    Key = token.ApplicationKey,
                    Name = token.ApplicationName
                }
                : null,
            SystemName = string.IsNullOrWhiteSpace(systemName) ? null : systemName,
        };
    }
}
