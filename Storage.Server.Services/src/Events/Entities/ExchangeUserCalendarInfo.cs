/*
 * Immutable record linking a user, customer and email to one calendar's id and name.
 */
namespace Storage.Server.Services.Events.Entities;

public sealed record ExchangeUserCalendarInfo
{
    public long UserId { get; init; }

    public int CustomerId { get; init; }

    public string Email { get; init; }

    public long CalendarId { get; init; }

    public string CalendarName { get; init; }
}
