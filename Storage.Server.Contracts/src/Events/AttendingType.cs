namespace Storage.Server.Contracts.Events
{
    /// <summary>
    /// None is 0, meaning no invitation has been sent.
    /// </summary>
    public enum AttendingType
    {
        /// <summary> Приглашение не отправлялось </summary>
        None = 0,

        /// <summary> Участник планирует присутствовать </summary>
        WillVisit = 1,

        /// <summary> Участник не планирует присутствовать </summary>
        NotVisit = 2,

        /// <summary> Приглашение принято в полном объеме </summary>
        VisitAll = 3,

        /// <summary> Статус неизвестен </summary>
        Maybe = 4,

        /// <summary>Required attendance, set when an event has no participant (EventsController of the other version); a new value.</summary>
        Required = 5,

        /// <summary> Invitation sent, not answered yet (EventService.ResendInvitations, another version); a new value </summary>
        Sent = 6,

        /// <summary> Invitation read, not answered yet (EventService.ResendInvitations, another version); a new value </summary>
        Read = 7,

        /// <summary> The organizer's own entry, answered as accepted (CalendarEventNotificationDispatcher, another version); a new value </summary>
        Organizer = 8
    }
}
