// Stand-in for DevGroup.iCalendar (not served by any registry): a calendar collection as the CalDAV server exposes it.
namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>
/// A calendar collection: ID is its path segment, LastModified its change mark (getctag), HasWriteAccess
/// whether the user may put and delete objects in it.
/// </summary>
public interface ICalendarInfo
{
    string ID { get; }

    string Name { get; }

    string Description { get; }

    DateTime LastModified { get; }

    string Color { get; }

    bool HasWriteAccess { get; }
}
