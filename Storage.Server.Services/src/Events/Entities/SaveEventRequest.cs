using System.Diagnostics.CodeAnalysis;

using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Events.Entities;

/// <summary>
/// Marked Obsolete; SaveEventDetailRequest carries the same data around EventDetail.
/// </summary>
[Obsolete]
public sealed class SaveEventRequest
{
	public Event Event { get; set; }

	public User User { get; set; }

	public EventSaveType SaveType { get; set; }

	/// <summary>
	/// Сохраняется ли событие в текущем календаре/тенанте
	/// </summary>
	public bool IsExternal { get; set; }

	/// <summary>
	/// Список уведомлений.
	/// </summary>
	public List<UserEventNotificationModel> Notifications { get; set; }

	/// <summary>
	/// Вариант участия
	/// </summary>
	public AttendingType? AttendingType { get; set; }
}
