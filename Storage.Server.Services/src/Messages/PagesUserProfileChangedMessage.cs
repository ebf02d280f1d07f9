/*
 * Records a change to a user's email, with nullable old and new values and a UTC timestamp.
 */
namespace Storage.Server.Services.Messages;

public sealed class PagesUserProfileChangedMessage
{
    public long UserId { get; set; }

    public string? OldEmail { get; set; }

    public string? NewEmail { get; set; }

    public long? CustomerId { get; set; }

    public DateTime ChangedAtUtc { get; set; }
}
