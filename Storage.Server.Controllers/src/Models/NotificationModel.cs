/*
 * Defines the notification shape that controllers return, filled from NotificationDataModel by
 * NotificationExtensions.
 */
using System;
using Newtonsoft.Json.Linq;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using NotificationState = Storage.Server.Dal.Notifications.Entities.NotificationState;

namespace Storage.Server.Controllers.Models
{
    public class NotificationModel {
        public long Id { get; set; }
	    public string Title { get; set; }
	    public string Text { get; set; }
        /// <summary>
        /// Message and Payload are typed object, so their serialized form depends on the runtime
        /// value assigned.
        /// </summary>
        public object Message { get; set; }
        public object Payload { get; set; }
	    public NotificationType Type { get; set; }
        /// <summary>
        /// This is the Dal entities' NotificationState, chosen by the alias above.
        /// </summary>
        public NotificationState State { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
