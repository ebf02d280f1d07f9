/*
 * Builds outgoing messages from templates stored in message settings under the keys
 * "{Type}|BodyText", "{Type}|BodyHtml" and "{Type}|Subject". GetMessage tries the request's
 * culture first and falls back to a lookup without a culture. GetEmailMessage uses only the lookup
 * without a culture. Both fill placeholders from request.Param with string.Format under the
 * invariant culture, so a template that references an index past the end of Param throws a
 * FormatException.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using System.Globalization;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailBuilder : IEmailBuilder
{
    private readonly IMessageSettingsService _messageSettingsService;

    public EmailBuilder(IMessageSettingsService messageSettingsService)
    {
        _messageSettingsService = messageSettingsService;
    }

    /// <summary>
    /// Returns null when the built message fails its own IsValid check. For example, a template of
    /// "Hi {0}" with Param ["Ann"] gives "Hi Ann".
    /// </summary>
    public SendEmailMessage? GetMessage(GetMessageEntity request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var textKey = $"{request.Type}|BodyText";
        var htmlKey = $"{request.Type}|BodyHtml";

        var bodyTextTemplate = _messageSettingsService.GetByKey(textKey, request.Culture);
        if (string.IsNullOrWhiteSpace(bodyTextTemplate))
            bodyTextTemplate = _messageSettingsService.GetByKey(textKey) ?? string.Empty;
        var bodyHtmlTemplate = _messageSettingsService.GetByKey(htmlKey, request.Culture) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(bodyHtmlTemplate))
            bodyHtmlTemplate = _messageSettingsService.GetByKey(htmlKey) ?? string.Empty;

        // Replaces a null Param on the caller's request object with an empty array, so templates
        // without placeholders still format.
        request.Param ??= [];

        var subjectKey = $"{request.Type}|Subject";
        var subject = _messageSettingsService.GetByKey(subjectKey, request.Culture);
        if (string.IsNullOrWhiteSpace(subject))
        {
            // The subject fallback passes an empty culture string explicitly, while the body
            // fallbacks above use the one-argument overload.
            subject = _messageSettingsService.GetByKey(subjectKey, string.Empty);
        }
        var message = new SendEmailMessage
                      {
                          ToEmail = request.Email,
                          Subject = subject,
                          TextBody = string.Format(CultureInfo.InvariantCulture, bodyTextTemplate, request.Param),
                          HtmlBody = string.Format(CultureInfo.InvariantCulture, bodyHtmlTemplate, request.Param)
                      };
        return message.IsValid ? message : null;
    }

    /// <summary>
    /// Returns null when the plain-text template is missing or empty; an empty HTML template is
    /// still allowed. No recipient is set on the result.
    /// </summary>
    public EmailMessage? GetEmailMessage(GetMessageEntity request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var bodyText = _messageSettingsService.GetByKey($"{request.Type}|BodyText") ?? string.Empty;
        var bodyHtml = _messageSettingsService.GetByKey($"{request.Type}|BodyHtml") ?? string.Empty;
        if (string.IsNullOrEmpty(bodyText))
            return null;

        request.Param ??= [];

        return new EmailMessage
               {
                   Subject = _messageSettingsService.GetByKey($"{request.Type}|Subject"),
                   Body = string.Format(CultureInfo.InvariantCulture, bodyText, request.Param),
                   HtmlBody = string.Format(CultureInfo.InvariantCulture, bodyHtml, request.Param)
               };
    }
}
