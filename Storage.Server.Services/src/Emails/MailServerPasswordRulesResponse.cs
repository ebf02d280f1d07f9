namespace Storage.Server.Services.Emails;

/// <summary>
/// Password rules of the mail server, for mailboxes set up over SSH and over its API.
/// </summary>
public sealed class MailServerPasswordRulesResponse
{
    public MailServerPasswordRuleSet SshRules { get; set; }

    public MailServerPasswordRuleSet ApiRules { get; set; }
}
