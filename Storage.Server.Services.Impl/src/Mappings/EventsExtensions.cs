/*
 * Turns calendar event entities and categories into event data models. MapDetails builds the model
 * from an event detail. It takes descriptive fields from OriginalDetail when one is set and
 * otherwise from the detail itself, resolves participants against the attached contacts and copies
 * the recurrence rule. Map for an event reuses MapDetails on the event's details. It then
 * overwrites status, cancellation time and the start and end with the event's own date, so each
 * event gets its own time span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    /// Методы расширения для преобразования объектов работы с событиями
    /// </summary>
    public static class EventsExtensions
    {
        /// <summary>
        /// Преобразование данных события
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Модель данных события</returns>
        public static EventDataModel Map(this Event data)
        {
            ArgumentNullException.ThrowIfNull(data);

            // MapDetails throws ArgumentNullException when Details is null, because the extension
            // runs on the null value.
            EventDataModel result = data.Details.MapDetails();
            result.Status = data.Status;
            result.CancelledAt = data.Details.CancelledAt;
            result.StartDate = data.Date;
            // The end is recomputed from the event's own date rather than from the detail's start.
            // For a Date of 10:00 and a DurationInSeconds of 5400, EndDate is 11:30.
            result.EndDate = data.Date.AddSeconds(data.Details.DurationInSeconds);

            return result;
        }

        /// <summary>
        /// Преобразование данных события
        /// </summary>
        /// <param name="eventDetail">Объект который нужно преобразовать</param>
        /// <returns>Модель данных события</returns>
        public static EventDataModel MapDetails(this EventDetail eventDetail)
        {
            ArgumentNullException.ThrowIfNull(eventDetail);

            // When OriginalDetail is set, shared data such as address, participants, organizer and
            // recurrence come from it. Id, name, start time, privacy, owner and status still come
            // from eventDetail.
            var oDetails = eventDetail.OriginalDetail ?? eventDetail;

            // A missing modification date falls back to the current UTC time, and a missing
            // organizer falls back to -1. CategoryId is null when no category is attached.
            EventDataModel result = new EventDataModel
            {
                Id = eventDetail.Id,
                Address = oDetails.Address,
                IsAllDay = oDetails.IsAllDay,
                Place = oDetails.Place,
                Description = oDetails.Description,
                EndDate = eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds),
                CalendarId = eventDetail.CalendarId,
                Name = eventDetail.Name,
                CategoryId = (int?) eventDetail.Category?.Id,
                StartDate = eventDetail.StartDate,
                Type = oDetails.Type,
                HasMaterials = oDetails.HasMaterials,
                HasParticipant = oDetails.HasParticipant,
                IsPrivate = eventDetail.IsPrivate,
                OwnerId = eventDetail.OwnerId,
                Uid = oDetails.Uid,
                RecurrenceDt = eventDetail.RecurrenceDt,
                LastModificationDate = oDetails.LastModificationDate ?? DateTime.UtcNow,
                OriginalId = eventDetail.OriginalId,
                ParentId = oDetails.ParentId,
                TimeZoneId = oDetails.TimeZoneId,
                EndTimeZoneId = oDetails.EndTimeZoneId,
                OrganizerId = oDetails.OrganizerId ?? -1,
                IsFree = oDetails.IsFree,
                AccessType = oDetails.AccessType,
                SourceType = oDetails.SourceType,
                Status = eventDetail.Status,
                CancelledAt = eventDetail.CancelledAt
            }; 

            if (oDetails.Participants != null)
            {
                // The participants list is created only when the source has participants;
                // otherwise Participants keeps the model's default.
                result.Participants = new List<ParticipantModel>();
                foreach (EventParticipant participant in oDetails.Participants)
                {
                    // Entity types other than contact, user and role are ignored.
                    switch (participant.EntityType)
                    {
                        case EntityTypes.Contact:
                        case EntityTypes.User:

                            // The event's access type is taken from the first contact or user
                            // participant who is not the organizer, and only if the source detail
                            // gave none. For organizer 5 and participants 5 then 7, participant
                            // 7's access type is used. This happens even when that participant is
                            // later left out for lack of a matching contact.
                            if (result.AccessType == null && result.OrganizerId != null && result.OrganizerId.Value != participant.EntityId)
                            {
                                result.AccessType = participant.AccessType;
                            }

                            if (oDetails.ParticipantContacts != null)
                            {
                                // Contact and user participants appear in the result only when a
                                // contact with the same id is found in ParticipantContacts. The
                                // first match supplies the name, email and avatar data.
                                var contact = oDetails.ParticipantContacts.FirstOrDefault(x =>
                                    x.Id == participant.EntityId);

                                if (contact != null)
                                {
                                    result.Participants.Add(new ParticipantModel
                                    {
                                        ContactId = participant.EntityId,
                                        AccessType = participant.AccessType,
                                        Name = contact.Name,
                                        Email = contact.Email,
                                        UserId = contact.UserId,
                                        HasAvatar = contact.HasAvatar,
                                        FirstName = contact.FirstName,
                                        MiddleName = contact.MiddleName,
                                        Surname = contact.Surname,
                                        NotifyStatus = participant.NotifyStatus,
                                        NotifyStatusTimestamp = participant.NotifyStatusTimestamp
                                    });
                                }
                            }
                        
                            break;
                        case EntityTypes.Role:
                            // Role participants need no contact lookup and carry only the role id
                            // and access type.
                            result.Participants.Add(new ParticipantModel
                            {
                                RoleId = participant.EntityId,
                                AccessType = participant.AccessType
                            });
                            break;
                    }
                }
            }

            var eventRecurring = oDetails.Recurring;
            if (eventRecurring != null)
            {
                // The recurrence rule is copied field by field. Without a rule, Recurring is left
                // unassigned.
                result.Recurring = new EventRecurringDataModel
                {
                    DayNumber = eventRecurring.DayNumber,
                    DayOfWeek = eventRecurring.DayOfWeek,
                    WeekNumber = eventRecurring.WeekNumber,
                    Id = eventRecurring.Id,
                    EndDate = eventRecurring.EndDate,
                    Hours = eventRecurring.Hours,
                    Interval = eventRecurring.Interval,
                    Minutes = eventRecurring.Minutes,
                    MonthNumber = eventRecurring.MonthNumber,
                    Seconds = eventRecurring.Seconds,
                    StartDate = eventRecurring.StartDate,
                    Count = eventRecurring.Count
                };
            }

            return result;
        }

        /// <summary>
        /// Возвращает номер дня повторения, не превышающий максимальный
        /// </summary>
        /// <param name="eventRecurring">Исходные данные</param>
        /// <param name="maxDay">Максимальный номер дня</param>
        /// <returns>Номер дня</returns>
        private static int GetDay(EventRecurring eventRecurring, int maxDay)
        {
            // A missing day number counts as day 1 and is then clamped to maxDay. For a DayNumber
            // of 31 and a maxDay of 30, the result is 30.
            var day = eventRecurring.DayNumber ?? 1;
            if (maxDay < day)
            {
                day = maxDay;
            }
            return day;
        }

        /// <summary>
        /// Преобразование данных категории события
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Модель данных категории события</returns>
        public static EventCategoryDataModel Map(this EventCategory data)
        {
            ArgumentNullException.ThrowIfNull(data);

            // Id is cast to int for the model.
            var result = new EventCategoryDataModel
            {
                Id = (int)data.Id,
                Name = data.Name,
                Order = data.Order,
                IconId = data.IconId,
                Color = data.Color
            };

            return result;
        }
    }
}
