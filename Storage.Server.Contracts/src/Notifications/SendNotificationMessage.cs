/*
 * A non-generic form of SendNotificationMessage<object> that adds no members of its own.
 */
namespace Storage.Server.Contracts.Notifications;

public class SendNotificationMessage : SendNotificationMessage<object>;
