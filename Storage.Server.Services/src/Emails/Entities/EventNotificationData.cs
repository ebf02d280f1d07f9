using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Данные события для уведомления об изменении состояния события.
    /// </summary>
    public class EventNotificationData
    {
        /// <summary>
        /// Данные события
        /// </summary>
        public EventDetail Event { get; set; }

        /// <summary>
        /// Email-аккаунт для отправки уведомления.
        /// </summary>
        public UserEmail Email { get; set; }

        /// <summary>
        /// Контакты участников события.
        /// </summary>
        public List<Contact> Participants { get; set; }
    }

    /// <summary>
    /// Данные события для уведомления об изменении состояния события.
    /// </summary>
    public class ChangeEventNotificationData : EventNotificationData
    {
        /// <summary>
        /// Данные события до начала редактирования
        /// </summary>
        public EventDetail Prev { get; set; }


    }

    /// <summary>
    /// Расширенные параметры для шаблонов событий.
    /// </summary>
    public static class EventNotificationParameters
    {
        /// <summary>
        /// Ссылка исходного события
        /// </summary>
        public static string OriginalEventAddress => "originalEventAddress";

        /// <summary>
        /// Описание найденного события
        /// </summary>
        public static string OriginalEventDescription => "originalEventDescription";

        /// <summary>
        /// Дата и время начала найденного события
        /// </summary>
        public static string OriginalEventStartDate => "originalEventStartDate";

        /// <summary>
        /// Дата и время окончания найденного события
        /// </summary>
        public static string OriginalEventEndDate => "originalEventEndDate";

        /// <summary>
        /// Наименование найденного события
        /// </summary>
        public static string OriginalEventName => "originalEventName";
    }
}
