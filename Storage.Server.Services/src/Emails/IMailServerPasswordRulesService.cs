using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Провайдер извлекает список правил на пароль с серверов почты (а не какие-то свои)
/// </summary>
public interface IMailServerPasswordRulesService
{
    /// <summary>
    /// Takes no mailbox or server argument, so the rules apply across the mail servers.
    /// </summary>
    MailServerPasswordRulesResponse GetRules();
}
