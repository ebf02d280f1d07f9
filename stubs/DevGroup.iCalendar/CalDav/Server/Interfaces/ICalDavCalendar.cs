// Stand-in for DevGroup.iCalendar (not served by any registry): a calendar as listed for a user.
namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>Uid and display name of a calendar.</summary>
public interface ICalDavCalendar
{
    string Uid { get; }

    string Name { get; }
}
