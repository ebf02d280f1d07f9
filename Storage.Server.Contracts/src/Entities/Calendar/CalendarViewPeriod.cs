namespace Storage.Server.Contracts.Entities.Calendar
{
    /// <summary>
    /// Day is 0 and is therefore the default view period.
    /// </summary>
    public enum CalendarViewPeriod
    {
        /// <summary> День </summary>
        Day = 0,

        /// <summary> Рабочая неделя (5д) </summary>
        WorkingWeek = 1,

        /// <summary> полная неделя (7д) </summary>
        FullWeek = 2,

        /// <summary> Месяц </summary>
        Month = 3,

        /// <summary> Год </summary>
        Year = 4,

        /// <summary> Повестка </summary>
        Agenda = 5,
    }
}
