/*
 * Record of a filter action type applied for a mailbox, with a hash code, a ToSend value and a
 * timestamp.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessageAutoActions
{
    public string HashCode { get; set; }
    public long UserEmailId { get; set; }
    public EmailFilterAction ActionType { get; set; }
    public string ToSend { get; set; }
    public DateTime Timestamp { get; set; }
}
