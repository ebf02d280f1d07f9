namespace Storage.Server.Services.Impl.Helpers;

using System.Text.RegularExpressions;

using Storage.Server.Common;

/// <summary>
/// Хелпер с полезными методами для работы с <see cref="IMessageSettingsService"/>
/// </summary>
public static class MessageSettingsHelper
{
    /// <summary>
    /// The dot is unescaped and the pattern is not anchored, so any address containing the domain
    /// text after an @ matches, including longer hosts.
    /// </summary>
    private static readonly Regex SpaceMailRegex = new("(?<prefix>.+)@tortelio.ru", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Возвращает логин из saas-email либо исходный email
    /// </summary>
    public static string SaasLoginResolve(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return string.Empty;
        }

        var match = SpaceMailRegex.Match(email);
        if (!match.Success)
        {
            return email;
        }

        // With several @ signs the greedy prefix keeps everything before the last match of the
        // domain.
        return match.Groups["prefix"].Value;
    }

    /// <summary>
    /// Возвращает true если AppType = saas
    /// </summary>
    public static bool IsSaas(this IMessageSettingsService messageSettings)
    {
        // A missing AppType falls back to "pack", and the comparison is case-sensitive, so "SaaS"
        // is not treated as saas.
        return messageSettings?.GetDefault(MessageKeys.AppType, "pack") == "saas";
    }

    /// <summary>
    /// Назначать доступ по ролям
    /// </summary>
    public static bool IsEnableRoleAccessRights(this IMessageSettingsService messageSettings)
    {
        // Any value bool.TryParse rejects, and a null settings service, gives false.
        if (!bool.TryParse(messageSettings?.GetDefault("IsEnableRoleAccessRights", "false"), out var isEnableRoleAccessRights))
        {
            return false;
        }

        return isEnableRoleAccessRights;
    }

    /// <summary>
    /// Возвращает true если email SpaceMail
    /// </summary>
    public static bool IsSpaceEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        return SpaceMailRegex.IsMatch(email);
    }

    /// <summary>
    /// Включен ли в настройках проектов
    /// </summary>
    public static bool IsEnableProjects(this IMessageSettingsService settings)
    {
        // Only the exact string "1" enables projects; "true" does not.
        return settings?.GetDefault(MessageKeys.IsEnableProjects, "0") == "1";
    }

    /// <summary>
    /// Следовать ссылкам
    /// </summary>
    public static bool ReferralFollowing(this IMessageSettingsService settings)
    {
        // Only the exact lowercase "true" enables following; a null settings service gives false.
        return settings?.GetDefault("LDAP.ReferralFollowing", "true") == "true";
    }
}
