// Stand-in for DevGroup.iCalendar (not served by any registry): the PARTSTAT parameter of ATTENDEE (RFC 5545 3.2.12).
namespace DevGroup.iCalendar.Enums;

/// <summary>
/// Participation status. Both spellings used by callers (NEEDS_ACTION / NeedsAction) name the same value.
/// </summary>
public enum AttendeePartStat
{
    NEEDS_ACTION = 0,
    ACCEPTED,
    DECLINED,
    TENTATIVE,
    DELEGATED,
    COMPLETED,
    IN_PROCESS,

    NeedsAction = NEEDS_ACTION,
    Accepted = ACCEPTED,
    Declined = DECLINED,
    Tentative = TENTATIVE,
    Delegated = DELEGATED,
    Completed = COMPLETED,
    /// <summary>PARTSTAT=IN-PROCESS.</summary>
    InProgress = IN_PROCESS,
}
