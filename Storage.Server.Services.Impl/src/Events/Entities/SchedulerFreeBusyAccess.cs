/*
 * Immutable record of a calendar id, its access type and a scheduler free/busy flag, all fixed by
 * the constructor.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.Impl.Events.Entities
{
    internal class SchedulerFreeBusyAccess
    {
        internal SchedulerFreeBusyAccess(long calendarId, AccessType accessType, bool canUseSchedulerFreeBusy)
        {
            CalendarId = calendarId;
            AccessType = accessType;
            CanUseSchedulerFreeBusy = canUseSchedulerFreeBusy;
        }

        internal long CalendarId { get; }

        internal AccessType AccessType { get; }

        internal bool CanUseSchedulerFreeBusy { get; }

        /// <summary>
        /// Computed on each read by passing default(AccessType) to HasRights; it stores no value of
        /// its own.
        /// </summary>
        internal bool CanShowDetails => AccessType.HasRights(default(AccessType));
    }
}
