/*
 * Pairs a notification state with an optional notification id.
 */
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Controllers.Common;

public class NotificationMark
{
  public NotificationState State { get; set; }

  public long? Id { get; set; }
}
