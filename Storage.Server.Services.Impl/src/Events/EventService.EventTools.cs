using System;
using Storage.Server.Services.Events;

namespace Storage.Server.Services.Impl.Events
{
    public sealed partial class EventService : IEventService
    {
    }

    /// <summary>
    /// Pure date arithmetic with no state; the result keeps the Kind of startDate, so a UTC end is
    /// only produced when the caller passes a UTC start.
    /// </summary>
    public static class EventTools
    {
        /// <summary>
        /// Вычисляет дату окончания события.
        /// Правила:
        /// 1) Если duration задан (длительность в секундах > 0) — добавляем её к дате начала.
        /// 2) Если duration не задан:
        ///    - для события без времени (IsAllDay = true) — конец равен началу следующего дня.
        ///    - для события со временем — конец равен началу.
        /// </summary>
        public static DateTime GetEventEndDateUtc(DateTime startDate, long durationInSeconds, bool isAllDay)
        {
            // 1) durationInSeconds > 0 — добавляем длительность (в секундах)
            if (durationInSeconds > 0)
            {
                // AddSeconds throws ArgumentOutOfRangeException when the sum passes
                // DateTime.MaxValue.
                return startDate.AddSeconds(durationInSeconds);
            }

            // 2) Длительность не задана
            //    - Для all-day: конец = начало следующего дня.
            //    - Для события со временем: конец = началу.
            if (isAllDay)
            {
                // Date drops the time of day, so a start of 10:30 on the 5th ends at 00:00 on the
                // 6th.
                return startDate.Date.AddDays(1);
            }

            // Zero or negative durations give a zero-length event.
            return startDate;
        }
    }
}
