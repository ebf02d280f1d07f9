// Stand-in for DevGroup.iCalendar (not served by any registry): the iCalendar METHOD property (RFC 5546).
namespace DevGroup.iCalendar.Enums;

/// <summary>
/// METHOD of a calendar object. Callers use both the iCalendar spelling (REQUEST) and the .NET
/// spelling (Request); both name the same value.
/// </summary>
public enum Method
{
    /// <summary>No METHOD property is written.</summary>
    None = 0,
    PUBLISH,
    REQUEST,
    REPLY,
    ADD,
    CANCEL,
    REFRESH,
    COUNTER,
    DECLINECOUNTER,

    Publish = PUBLISH,
    Request = REQUEST,
    Reply = REPLY,
    Add = ADD,
    Cancel = CANCEL,
    Refresh = REFRESH,
    Counter = COUNTER,
    DeclineCounter = DECLINECOUNTER,
}
