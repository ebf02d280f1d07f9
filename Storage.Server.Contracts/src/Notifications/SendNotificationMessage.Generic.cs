namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// A notification message with a payload of type <typeparamref name="T"/>.
/// </summary>
public class SendNotificationMessage<T> : BaseNotificationMessage
{
    public T Data { get; set; }
}
