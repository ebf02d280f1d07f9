/*
 * Input for saving event details: the event data, the current user and a save mode, with an
 * optional attending type and notification list.
 */
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Events.Entities;

public sealed class SaveEventDetailRequest
{
	public EventDetail EventData { get; set; }

    public User CurrentUser { get; set; }

	public EventSaveType SaveType { get; set; }

    /// <summary>
    /// Вариант участия
    /// </summary>
    public AttendingType? AttendingType { get; set; }

    /// <summary>
    /// Список уведомлений.
    /// </summary>
    public List<UserEventNotificationModel> Notifications { get; set; }
}
