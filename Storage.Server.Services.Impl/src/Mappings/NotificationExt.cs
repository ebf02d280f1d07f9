/*
 * Converts a stored notification record into the service data model. Scalar fields are copied as
 * they are, the Message JSON string becomes a parsed object, and each date is relabelled as UTC.
 */
using System;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Services.Impl.Notifications;
namespace Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    ///     Notification extension
    /// </summary>
    public static class NotificationExt
    {
        /// <summary>
        ///     Map notification info to data model
        /// </summary>
        /// <param name="notificationInfo"></param>
        /// <returns></returns>
        public static NotificationDataModel Map(this NotificationInfo notificationInfo)
        {
            // An empty or null Message maps to null; any other value is parsed by Json.NET, and
            // malformed JSON throws. Each date keeps its ticks and only gains the UTC kind, so
            // 10:00 stays 10:00. A missing Timestamp falls back to the current UTC time, while
            // missing start and end dates stay null.
            var model = new NotificationDataModel
            {
                Id = notificationInfo.Id,
                Type = notificationInfo.Type,
                Title = notificationInfo.Title,
                Text = notificationInfo.Text,
                Message = string.IsNullOrEmpty(notificationInfo.Message)
                    ? (object)null
                    : Newtonsoft.Json.JsonConvert.DeserializeObject(notificationInfo.Message),
                EndDate = notificationInfo.EndDate != null
                    ? new DateTime(notificationInfo.EndDate.Value.Ticks, DateTimeKind.Utc)
                    : (DateTime?)null,
                StartDate = notificationInfo.StartDate != null
                    ? new DateTime(notificationInfo.StartDate.Value.Ticks, DateTimeKind.Utc)
                    : (DateTime?)null,
                State = notificationInfo.State,
                Timestamp = notificationInfo.Timestamp != null
                    ? new DateTime(notificationInfo.Timestamp.Value.Ticks, DateTimeKind.Utc)
                    : DateTime.UtcNow
            };
            return model;
        }
    }
}
