/*
 * Maps service-layer notification data into the NotificationModel returned to clients, one field
 * at a time and one item per source item.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Controllers.Models;
using Storage.Server.Services.Impl.Notifications;

namespace Storage.Server.Controllers.Extensions
{
    public static class NotificationExtensions {

        /// <summary>
        /// Copies each property directly with no conversion; a null argument throws
        /// NullReferenceException when its first property is read.
        /// </summary>
        public static NotificationModel ToNotificationModel(this NotificationDataModel notificationDataModel)
        {
            return new NotificationModel {
                Id = notificationDataModel.Id,
                Type = notificationDataModel.Type,
                Title = notificationDataModel.Title,
                Text = notificationDataModel.Text,
                Message = notificationDataModel.Message,
                Payload = notificationDataModel.Message,
                EndDate = notificationDataModel.EndDate,
                StartDate = notificationDataModel.StartDate,
                State = notificationDataModel.State,
                Timestamp = notificationDataModel.Timestamp,
            };
        }

        public static IEnumerable<NotificationModel> ToNotificationModels(this IEnumerable<NotificationDataModel> models) {
            // Select is deferred, so the mapping runs only when the result is enumerated and runs
            // again on each enumeration of the source.
            return models.Select(model => model.ToNotificationModel());
        }
    }
}
