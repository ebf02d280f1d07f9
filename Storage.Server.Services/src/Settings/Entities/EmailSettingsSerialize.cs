using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// SMTP sender of an organisation as stored in its settings: the mailbox notifications are sent
/// from and the server they go through.
/// </summary>
public sealed class EmailSettingsSerialize
{
    /// <summary>
    /// Mailbox (user e-mail) the settings were taken from, when they come from an integration.
    /// </summary>
    public long? EmailId { get; set; }
    public string Email { get; set; }
    public string Login { get; set; }
    /// <summary>
    /// Password, encrypted unless <see cref="IsNotPasswordEncrypted"/> is set.
    /// </summary>
    public string Password { get; set; }
    /// <summary>
    /// Sender name.
    /// </summary>
    public string Name { get; set; }
    public string SmtpServer { get; set; }
    public int SmtpPort { get; set; }
    public int SmtpConnectionType { get; set; }
    public EmailLoginType SmtpLoginType { get; set; }
    /// <summary>
    /// The password is kept in plain text and is encrypted when used.
    /// </summary>
    public bool IsNotPasswordEncrypted { get; set; }

    public EmailSettingsSerialize Clone() => (EmailSettingsSerialize)MemberwiseClone();
}
