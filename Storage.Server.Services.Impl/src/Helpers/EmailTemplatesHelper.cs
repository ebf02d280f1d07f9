/*
 * Prepares values for HTML e-mail templates: user text made safe for HTML with its line breaks
 * kept, and absolute image URLs formed by appending fixed relative paths to base URLs taken from
 * message settings.
 */
namespace Storage.Server.Services.Impl.Helpers;

using System;
using System.Net;

using Storage.Server.Common;

public static class EmailTemplatesHelper
{
    private const string Logo = "/source/shared/logo-tortelio.png";

    private const string SaasLogo = "/source/shared/logo-r7space.png";

    private const string ProjectIcon = "/source/shared/icon-projects-mail.svg";

    /// <summary>
    /// HTML-кодирует строку
    /// </summary>
    public static string EncodeHtml(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Encoding runs before the replacements so the inserted <br> tags are not escaped, and
        // "\r\n" is replaced first so one Windows line ending gives a single <br>: "a<b\r\nc"
        // becomes "a&lt;b<br>c".
        return WebUtility.HtmlEncode(value).Replace("\r\n", "<br>", StringComparison.Ordinal).Replace("\n", "<br>", StringComparison.Ordinal).Replace("\r", "<br>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Возвращает полный путь до изображения с логотипом
    /// </summary>
    /// <returns>HTTP-путь до изображения логотипа</returns>
    public static string EmailLogo(this IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);

        var url = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

        // IsSaas is true only when the AppType setting equals "saas", and the path is appended
        // with no separator added.
        return url + (messageSettingsService.IsSaas() ? SaasLogo : Logo);
    }

    /// <summary>
    /// Возвращает полный путь до иконки PROJECTS
    /// </summary>
    /// <returns>HTTP-путь до иконки PROJECTS</returns>
    public static string GetProjectsLogo(this IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);

        var url = messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);

        return url + ProjectIcon;
    }
}
