// Stand-in for DevGroup.iCalendar (not served by any registry): the signed-in user of a CalDAV request.
namespace DevGroup.iCalendar.CalDav.Server.Interfaces;

/// <summary>The user a CalDAV request acts for; the application supplies its own implementation.</summary>
public interface IUserInfo
{
    string Id { get; }

    string Name { get; }

    string Email { get; }

    string Login { get; }
}
