using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to store a mail message and send it at once on behalf of its user
/// (handled by SendEmailImapMessageHandler of part 009).
/// </summary>
public sealed class SendEmailImapMessage
{
    /// <summary>
    /// The message to send.
    /// </summary>
    public EmailMessage Message { get; set; }

    /// <summary>
    /// User who sends the message.
    /// </summary>
    public Models.User User { get; set; }
}
