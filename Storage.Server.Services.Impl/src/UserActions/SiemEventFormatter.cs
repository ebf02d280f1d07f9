/*
 * Turns one user-action record into a single-line CEF or LEEF event string. Format picks the LEEF
 * path only for SiemFormat.LEEF and sends every other value to CEF. Both paths build a
 * pipe-separated header from the shared helpers for event class, product and severity. They then
 * collect key/value pairs through Add, which drops blank values, so an absent field leaves no key
 * behind. Each format escapes header and values by its own rules, and line breaks are flattened so
 * an event never spans lines; the class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
///     Форматирует записи журнала действий в строки формата CEF или LEEF.
///     Обе схемы — текстовые форматы для UTF-8, разделитель полей и спецсимволы
///     экранируются по правилам:
///     - CEF 0: уровень устройства, версия 0;
///     - LEEF 2.0: применяется разделитель заголовка символ <c>|</c> и атрибутов символ <c>^</c>.
/// </summary>
public static class SiemEventFormatter
{
    /// <summary>
    ///     Имя вендора в заголовке события.
    /// </summary>
    public const string Vendor = "TORTELIO";

    /// <summary>
    ///     Имя продукта, когда источник записи не указан.
    /// </summary>
    public const string UnknownProduct = "Unknown";

    /// <summary>
    /// Separates LEEF attributes; it is also written as the last header field so the receiver
    /// learns the delimiter, and inside values it is replaced by a space.
    /// </summary>
    private const char LeefDelimiter = '^';
    /// <summary>
    /// Index into the severity table used for levels outside 0..7, the syslog informational level;
    /// it maps to CEF severity 1.
    /// </summary>
    private const int InformationalLevel = 6;

    /// <summary>
    /// Indexed by syslog severity 0 (most severe) through 7, each entry giving the CEF 0–10
    /// severity, so level 0 yields 10, level 4 yields 5 and level 7 yields 0.
    /// </summary>
    private static readonly int[] CefSeverityBySyslogLevel =
    [
        10,
        9,
        8,
        7,
        5,
        3,
        1,
        0
    ];

    /// <summary>
    ///     Форматирует <paramref name="data" /> в строку указанного формата.
    /// </summary>
    /// <param name="format">Формат журнала.</param>
    /// <param name="data">Запись журнала.</param>
    /// <param name="context">Контекст запроса.</param>
    /// <param name="customerId">Идентификатор клиента.</param>
    /// <param name="productVersion">Версия продукта.</param>
    /// <returns>
    ///     Строка события.
    /// </returns>
    public static string Format(
        SiemFormat format,
        UserActionData data,
        ApiContext? context,
        int customerId,
        string productVersion)
    {
        // Only data is checked; a null context is allowed and just leaves out source address and
        // user agent.
        ArgumentNullException.ThrowIfNull(data);

        // Any format other than LEEF, including undefined enum values, falls back to CEF.
        return format == SiemFormat.LEEF
            ? FormatLeef(data, context, customerId, productVersion)
            : FormatCef(data, context, customerId, productVersion);
    }

    private static string FormatCef(UserActionData data, ApiContext? context, int customerId, string productVersion)
    {
        var eventClassId = GetEventClassId(data);
        // Header order is fixed: version, vendor, product, product version, signature id, name,
        // severity; with TypeName blank the name repeats the class id, e.g. TypeCode UserLogin at
        // level 6 ends the header with UserLogin|UserLogin|1.
        var header = string.Join("|",
            "CEF:0",
            EscapeCefHeader(Vendor),
            EscapeCefHeader(GetProduct(data)),
            EscapeCefHeader(productVersion),
            EscapeCefHeader(eventClassId),
            EscapeCefHeader(string.IsNullOrWhiteSpace(data.TypeName) ? eventClassId : data.TypeName),
            GetCefSeverity(data.Level).ToString(CultureInfo.InvariantCulture));

        // Insertion order is output order, and Add skips blank values so no empty key is emitted.
        var extensions = new List<KeyValuePair<string, string>>();
        Add(extensions, "rt", ToUnixMilliseconds(data.Date).ToString(CultureInfo.InvariantCulture));
        Add(extensions, "externalId", data.Id.ToString(CultureInfo.InvariantCulture));
        Add(extensions, "cat", GetProduct(data));
        AddUser(extensions, data, "suid", "suser");
        Add(extensions, "src", GetIp(context));
        Add(extensions, "requestClientApplication", context?.UserAgent);
        Add(extensions, "msg", data.Description);
        // The label and cn1 are both written on every event, since the customer id string is never
        // blank.
        Add(extensions, "cn1Label", "CustomerId");
        Add(extensions, "cn1", customerId.ToString(CultureInfo.InvariantCulture));

        // EntityType is written only when it differs from the enum default, and its label only
        // together with it, so a label never appears without its value.
        if (data.EntityType != default)
        {
            Add(extensions, "cs1Label", "EntityType");
            Add(extensions, "cs1", data.EntityType.ToString());
        }

        if (data.EntityId.HasValue)
        {
            Add(extensions, "cn2Label", "EntityId");
            Add(extensions, "cn2", data.EntityId.Value.ToString(CultureInfo.InvariantCulture));
        }

        // Extensions follow the header's last pipe, joined by single spaces; keys are not escaped,
        // only values go through EscapeCefExtension.
        return $"{header}|{string.Join(' ', extensions.Select(x => $"{x.Key}={EscapeCefExtension(x.Value)}"))}";
    }

    private static string FormatLeef(UserActionData data, ApiContext? context, int customerId, string productVersion)
    {
        var eventClassId = GetEventClassId(data);
        // LEEF has no name or severity header field; the sixth field carries the attribute
        // delimiter instead.
        var header = string.Join("|",
            "LEEF:2.0",
            EscapeCefHeader(Vendor),
            EscapeCefHeader(GetProduct(data)),
            EscapeCefHeader(productVersion),
            EscapeCefHeader(eventClassId),
            LeefDelimiter.ToString());

        var eventDate = DateTime.SpecifyKind(data.Date, DateTimeKind.Utc);
        var attributes = new List<KeyValuePair<string, string>>();
        // Produces month abbreviation, two-digit day, year and time with milliseconds plus a
        // literal UTC; the devTimeFormat attribute below describes this same layout in pattern
        // letters.
        Add(attributes, "devTime",
            eventDate.ToString("MMM dd yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture) + " UTC");
        Add(attributes, "devTimeFormat", "MMM dd yyyy HH:mm:ss.SSS z");
        Add(attributes, "cat", GetProduct(data));
        // LEEF severity is clamped to at least 1, so syslog level 7 (CEF 0) is sent as 1 while
        // level 0 stays 10.
        Add(attributes, "sev", Math.Max(1, GetCefSeverity(data.Level)).ToString(CultureInfo.InvariantCulture));
        AddUser(attributes, data, "userId", "usrName");
        Add(attributes, "src", GetIp(context));

        // Ordinal, case-sensitive comparison against the class id, so a differently cased TypeCode
        // sets neither login nor logout flag.
        if (eventClassId == "UserLogin" || eventClassId == "ImpersonationLogin")
        {
            Add(attributes, "isLoginEvent", "true");
        }
        else if (eventClassId == "Logout")
        {
            Add(attributes, "isLogoutEvent", "true");
        }

        // Unlike the CEF name field, eventName has no fallback and is left out when TypeName is
        // blank.
        Add(attributes, "eventName", data.TypeName);
        Add(attributes, "msg", data.Description);
        Add(attributes, "userAgent", context?.UserAgent);
        Add(attributes, "externalId", data.Id.ToString(CultureInfo.InvariantCulture));
        Add(attributes, "customerId", customerId.ToString(CultureInfo.InvariantCulture));

        if (data.EntityType != default)
        {
            Add(attributes, "entityType", data.EntityType.ToString());
        }

        if (data.EntityId.HasValue)
        {
            Add(attributes, "entityId", data.EntityId.Value.ToString(CultureInfo.InvariantCulture));
        }

        return $"{header}|{string.Join(LeefDelimiter, attributes.Select(x => $"{x.Key}={EscapeLeefValue(x.Value)}"))}";
    }

    /// <summary>
    /// A non-blank TypeCode wins; otherwise the enum name of Type is used.
    /// </summary>
    private static string GetEventClassId(UserActionData data) =>
        string.IsNullOrWhiteSpace(data.TypeCode)
            ? data.Type.ToString()
            : data.TypeCode;

    private static string GetProduct(UserActionData data) =>
        string.IsNullOrWhiteSpace(data.System)
            ? UnknownProduct
            : data.System;

    /// <summary>
    /// Out-of-range levels, e.g. -1 or 9, take the informational entry and give 1.
    /// </summary>
    private static int GetCefSeverity(int level) =>
        level < 0 || level >= CefSeverityBySyslogLevel.Length
            ? CefSeverityBySyslogLevel[InformationalLevel]
            : CefSeverityBySyslogLevel[level];

    private static void AddUser(
        List<KeyValuePair<string, string>> items,
        UserActionData data,
        string idKey,
        string nameKey)
    {
        // Only a positive UserId is written; zero or negative leaves the id key out.
        if (data.UserId > 0)
        {
            Add(items, idKey, data.UserId.ToString(CultureInfo.InvariantCulture));
        }

        // The first non-blank of Login, Name and UserName, in that order; if all are blank, Add
        // drops the name key.
        var name = new[] { data.Login, data.Name, data.UserName }
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        Add(items, nameKey, name);
    }

    private static string? GetIp(ApiContext? context)
    {
        var ip = context?.Ip?.Trim();
        // Returns the trimmed address only when IPAddress.TryParse accepts it; a host name or
        // garbage yields null, so src is omitted.
        return string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out _) ? null : ip;
    }

    private static void Add(List<KeyValuePair<string, string>> items, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            items.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    /// <summary>
    /// SpecifyKind changes only the Kind, not the ticks, so the stored clock value is taken as UTC
    /// as it stands.
    /// </summary>
    private static long ToUnixMilliseconds(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static string EscapeCefHeader(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Backslashes are doubled first so the backslashes added before pipes are not doubled
        // again; a|b becomes a\|b.
        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal);
        return ReplaceLineBreaks(escaped, " ");
    }

    private static string EscapeCefExtension(string value)
    {
        // Extensions escape = instead of the pipe, since only the header is split on pipes.
        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("=", "\\=", StringComparison.Ordinal);
        // Line breaks become the two characters \n rather than a space.
        return ReplaceLineBreaks(escaped, "\\n");
    }

    private static string EscapeLeefValue(string value)
    {
        // No escape sequence is used for LEEF values: the delimiter and tabs become spaces, so a^b
        // becomes a b.
        var escaped = value.Replace(LeefDelimiter, ' ').Replace('\t', ' ');
        return ReplaceLineBreaks(escaped, " ");
    }

    private static string ReplaceLineBreaks(string value, string replacement)
    {
        var builder = new StringBuilder(value);
        // CRLF is replaced first so a Windows line break yields one replacement instead of two.
        builder
            .Replace("\r\n", replacement)
            .Replace("\n", replacement)
            .Replace("\r", replacement);
        return builder.ToString();
    }
}
