using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Contracts.Events;

/// <summary>
/// An invitation email paired with its calendar text.
/// </summary>
public class MessageLinkedEventInvite
{
    /// <summary> Объект письма </summary>
    public EmailMessage EmailMessage { get; set; }

    /// <summary> CalDav представление содержания события </summary>
    public string CalDavBody { get; set; }
}
