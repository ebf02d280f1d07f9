/*
 * Lists, adds and deletes canonical names of a user email through the server integration service.
 * All three operations require the email to exist (otherwise error 54011) and act only when the
 * server's integration is Microsoft Graph and has been set up. When the integration is not active,
 * reads return an empty list and writes throw error 54020. Before a write, the name is trimmed and
 * checked as a restricted ASCII local@domain address. Any failure logs only the reason and length
 * and throws error 54022.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Customers;
using System.Text.RegularExpressions;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailCanonicalNameService : IEmailCanonicalNameService
{
    /// <summary>
    /// Limits are compared in characters against the trimmed value: the whole name, the part before
    /// '@', and each dot-separated domain label.
    /// </summary>
    private const int MaxCanonicalNameLength = 254;
    private const int MaxCanonicalLocalPartLength = 64;
    private const int MaxDomainLabelLength = 63;
    private const string InvalidCanonicalNameMessage = "InvalidCanonicalName";

    /// <summary>
    /// The local part allows ASCII letters, digits, '.', '_', '+' and '-'. The domain allows
    /// letters, digits, '.' and '-'.
    /// </summary>
    private static readonly Regex LocalPartRegex = new(
        "^[A-Za-z0-9._+-]+$",
        RegexOptions.Compiled);
    private static readonly Regex DomainRegex = new(
        "^[A-Za-z0-9.-]+$",
        RegexOptions.Compiled);
    private static readonly Regex CyrillicRegex = new(
        "[А-Яа-яЁё]",
        RegexOptions.Compiled);

    private readonly IEmailServerIntegrationService _integrationService;
    private readonly IUserEmailService _userEmailService;
    private readonly Microsoft.Extensions.Logging.ILogger<EmailCanonicalNameService> _logger;

    public EmailCanonicalNameService(
        IEmailServerIntegrationService integrationService,
        IUserEmailService userEmailService,
        Microsoft.Extensions.Logging.ILogger<EmailCanonicalNameService> logger)
    {
        _integrationService = integrationService;
        _userEmailService = userEmailService;
        _logger = logger;
    }

    /// <summary>
    /// A missing email still throws, but an inactive integration returns an empty list instead of
    /// an error.
    /// </summary>
    public CanonicalNames GetNames(long emailId)
    {
        var email = GetEmail(emailId);
        if (!IsCanonicalNamesEnabled(email))
            return new CanonicalNames { Names = new List<string>(0) };

        var names = _integrationService.GetCanonicalNames(email);
        return new CanonicalNames { Names = names };
    }

    /// <summary>
    /// Checks run in this order: null request (51012), email exists, integration active, then name
    /// validity. The integration is called only when all of them pass.
    /// </summary>
    public void AddName(EditCanonicalNameRequest request)
    {
        if (request is null)
            throw new ApiException(ApiStatusCode.BadRequestStatusCode, 51012, "Empty request");

        var email = ValidateWrite(request.EmailId);
        var canonicalName = ValidateCanonicalName(request.CanonicalName);
        _integrationService.AddCanonicalName(email, canonicalName);
    }

    public void DeleteName(EditCanonicalNameRequest request)
    {
        if (request is null)
            throw new ApiException(ApiStatusCode.BadRequestStatusCode, 51012, "Empty request");

        var email = ValidateWrite(request.EmailId);
        var canonicalName = ValidateCanonicalName(request.CanonicalName);
        _integrationService.DeleteCanonicalName(email, canonicalName);
    }

    private UserEmail ValidateWrite(long emailId)
    {
        var email = GetEmail(emailId);
        if (!IsCanonicalNamesEnabled(email))
            throw new ApiException(ApiStatusCode.BadRequestStatusCode, 54020, "IntegrationIsNotConfigured");

        return email;
    }

    private UserEmail GetEmail(long emailId)
    {
        var email = _userEmailService.GetEmail(emailId);
        if (email is null)
            throw new ApiException(ApiStatusCode.BadRequestStatusCode, 54011, "EmailIsNotExists");

        return email;
    }

    private string ValidateCanonicalName(string? canonicalName)
    {
        if (canonicalName is null)
            ThrowInvalidCanonicalName("Значение отсутствует", 0);

        var value = canonicalName.Trim();
        if (string.IsNullOrWhiteSpace(value))
            ThrowInvalidCanonicalName("Пустое значение", canonicalName.Length);

        if (value.Length > MaxCanonicalNameLength)
            ThrowInvalidCanonicalName("Превышена максимальная длина", value.Length);

        // Trimming removes only outer whitespace, so inner spaces or control characters are
        // rejected here.
        if (value.Any(char.IsWhiteSpace) || value.Any(char.IsControl))
            ThrowInvalidCanonicalName("Содержит пробелы или управляющие символы", value.Length);

        // Cyrillic is checked separately so that it gets its own logged reason before the general
        // character-set checks.
        if (CyrillicRegex.IsMatch(value))
            ThrowInvalidCanonicalName("Содержит кириллицу", value.Length);

        var firstAt = value.IndexOf('@');
        var lastAt = value.LastIndexOf('@');
        // Requires exactly one '@' that is neither first nor last. For example, "@x.com" has
        // firstAt 0 and "a@b@c" has firstAt != lastAt, so both fail.
        if (firstAt <= 0 || firstAt != lastAt || firstAt == value.Length - 1)
            ThrowInvalidCanonicalName("Некорректный формат local@domain", value.Length);

        var localPart = value[..firstAt];
        var domainPart = value[(firstAt + 1)..];

        if (localPart.Length > MaxCanonicalLocalPartLength)
            ThrowInvalidCanonicalName("Превышена максимальная длина локальной части", value.Length);
        if (!LocalPartRegex.IsMatch(localPart))
            ThrowInvalidCanonicalName("Недопустимые символы в локальной части", value.Length);
        if (!localPart.Any(IsLatinLetter))
            ThrowInvalidCanonicalName("Локальная часть должна содержать латинскую букву", value.Length);

        if (!DomainRegex.IsMatch(domainPart))
            ThrowInvalidCanonicalName("Недопустимые символы в доменной части", value.Length);
        if (!domainPart.Contains('.'))
            ThrowInvalidCanonicalName("Домен должен содержать точку", value.Length);
        // Rejecting leading, trailing and doubled dots keeps the Split below from producing empty
        // labels.
        if (domainPart.StartsWith('.') || domainPart.EndsWith('.') || domainPart.Contains(".."))
            ThrowInvalidCanonicalName("Некорректный формат доменной части", value.Length);

        foreach (var label in domainPart.Split('.'))
        {
            if (string.IsNullOrWhiteSpace(label))
                ThrowInvalidCanonicalName("Пустой доменный сегмент", value.Length);
            if (label.Length > MaxDomainLabelLength)
                ThrowInvalidCanonicalName("Слишком длинный доменный сегмент", value.Length);
            if (label.StartsWith('-') || label.EndsWith('-'))
                ThrowInvalidCanonicalName("Доменный сегмент не может начинаться или заканчиваться дефисом", value.Length);
        }

        return value;
    }

    /// <summary>
    /// Logs only the reason and the length, never the name itself. It always throws, with the same
    /// code and message for every reason, so the client cannot tell which rule failed.
    /// </summary>
    private void ThrowInvalidCanonicalName(string reason, int canonicalNameLength)
    {
        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
        {
            _logger.LogInformation(
                "Валидация canonical name не пройдена. Причина={Reason}; CanonicalNameLength={CanonicalNameLength}",
                reason,
                canonicalNameLength);
        }

        throw new ApiException(
            ApiStatusCode.BadRequestStatusCode,
            54022,
            InvalidCanonicalNameMessage);
    }

    /// <summary>
    /// Accepts ASCII letters only; char.IsLetter would also accept letters from other scripts.
    /// </summary>
    private static bool IsLatinLetter(char value)
        => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    /// <summary>
    /// The settings must exist and be of type MicrosoftGraph before the integration service is
    /// asked whether it has a setup for this email.
    /// </summary>
    private bool IsCanonicalNamesEnabled(UserEmail email)
    {
        var settings = email.EmailServer.GetEmailServerIntegrationSettings();
        if (settings is null || settings.Type != EmailServerIntegrationType.MicrosoftGraph)
            return false;

        return _integrationService.HasIntegrationSetup(email);
    }
}
