/*
 * Immutable record of one calendar's access type and its scheduler free/busy flag, set once in the
 * constructor. CanShowDetails is not stored but computed each time by testing the access type for
 * the Details right through HasRights.
 */
namespace Storage.Server.Services.Impl.Events.Entities
{
	using Contracts;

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

		internal bool CanShowDetails => AccessType.HasRights(AccessType.Details);
	}
}
