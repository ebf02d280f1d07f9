/*
 * Condition for listing notifications, holding only an optional From time.
 */
namespace Storage.Server.Dal.Notifications;

using Storage.Server.Dal.Notifications.Entities;

public  class NotificationListCondition
 {
		public DateTime? From { get; set;}
 }
