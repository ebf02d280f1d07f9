/*
 * Flag set of weekdays with Monday at bit 0, plus ready-made unions of days.
 */
using System;

namespace Storage.Server.Contracts.Entities
{
    [Flags]
    public enum DaysOfWeek
    {
        None = 0,
        Monday = 1 << 0,
        Tuesday = 1 << 1,
        Wednesday = 1 << 2,
        Thursday = 1 << 3,
        Friday = 1 << 4,
        Saturday = 1 << 5,
        Sunday = 1 << 6,

        Weekends = Saturday | Sunday,
        WorkingDays = Monday | Tuesday | Wednesday | Thursday | Friday,
        /// <summary>
        /// WorkingDays (31) joined with Weekends (32+64 = 96) gives All = 127, all seven bits.
        /// </summary>
        All = WorkingDays | Weekends
    }
}
