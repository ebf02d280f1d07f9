namespace Storage.Server.Dal.Emails.Entities;
/// <summary>
/// Stored as an integer, so the numeric values must not be renumbered.
/// </summary>
public enum EmailServerIntegrationType
{
    None = 0,
    Ssh = 1,
    Api = 2,
    /// <summary> Microsoft Graph mail server; the next free value (004 EmailCanonicalNameService) </summary>
    MicrosoftGraph = 3,
    /// <summary> Plain SMTP server; checked over the API when it has API settings and no SSH ones (004 CheckHealthService); the next free value </summary>
    Smtp = 4,
    /// <summary> GeniusLab mail server (004 EmailService.ImapMoveAndSave: needs an empty login); the next free value </summary>
    GeniusLab = 5,
    /// <summary> Yandex mail (004 EmailService.ImapMoveAndSave: needs an empty login); the next free value </summary>
    YandexMail = 6,
    /// <summary> OnlyOffice mail server, given the customer's LDAP settings when they change (006 LocalCustomerService); the next free value </summary>
    OnlyOffice = 7
}
