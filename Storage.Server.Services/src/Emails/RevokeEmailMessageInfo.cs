using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Revocation of one sent message: the message and the outcome for each recipient address.
/// </summary>
public sealed class RevokeEmailMessageInfo
{
    /// <summary>
    /// Id of the sent message.
    /// </summary>
    public long EmailMessageId { get; set; }

    /// <summary>
    /// Message-ID header of the message, the key the revoke requests are kept under.
    /// </summary>
    public string MessageId { get; set; }

    /// <summary>
    /// Outcome per recipient address.
    /// </summary>
    public List<RevokeEmailMessageResultInfo> Results { get; set; } = [];
}
