using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Calendars;
using Storage.Dal.Postgre.Impl.Events;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Events;

/// <summary>
/// Replies to an event (job 4: RSVP) through the real EventService and its PostgreSQL
/// repositories: one reply row per contact for a single event, the rows of a series replaced by a
/// later open-ended reply, an unchanged reply stored once. The services a reply does not reach are
/// left out.
/// </summary>
public sealed class EventAttendingTests
{
    private readonly EventAttendingRepository _attendings = new(Database.Provider);
    private readonly EventService _service;
    private readonly User _owner = new() { Id = 910_000_000 + Random.Shared.Next(1_000_000), CustomerId = 1 };
    private readonly long _contactId = 920_000_000 + Random.Shared.Next(1_000_000);

    public EventAttendingTests()
    {
        var recurring = new EventRecurringRepository(Database.Provider);
        _service = new EventService(new EventRepository(Database.Provider, recurring), null, null, null, null,
            new CalendarRepository(Database.Provider), null, null, null, null, null, _attendings, NullLoggerFactory.Instance,
            null, null, recurring, null, null, _attendings, null, new SystemClock(), null, null, null, null);
    }

    [Fact]
    public void RepliesKeepOneRowForASingleEventAndALaterOpenReplyReplacesTheSeriesRows()
    {
        var start = new DateTime(2030, 5, 6, 9, 0, 0, DateTimeKind.Utc);
        using var session = _service.CreateSession(null, NotifyChannels.None, _owner, EventSourceType.Api);

        // A single event: the reply starts at the event, lasts an hour, and a second reply updates the same row.
        var single = new EventDetail { Id = 930_000_000 + Random.Shared.Next(1_000_000), Type = EventRecurringType.OneTime, StartDate = start, DurationInSeconds = 1800 };
        _service.SaveAttending(single, _contactId, new EventAttending { Type = AttendingType.WillVisit }, session);
        _service.SaveAttending(single, _contactId, new EventAttending { Type = AttendingType.NotVisit, StartDate = start.AddDays(-1) }, session);
        var row = Assert.Single(_attendings.GetByEvents([single.Id], _contactId));
        Assert.Equal(AttendingType.NotVisit, row.Type);
        Assert.Equal(start, row.StartDate);
        Assert.Equal(start.AddHours(1), row.EndDate);

        // A series: a reply for one occurrence and an open-ended one from it; an open reply from an
        // earlier date then replaces both, and repeating it stores nothing new.
        var series = new EventDetail { Id = 940_000_000 + Random.Shared.Next(1_000_000), Type = EventRecurringType.EachDay, StartDate = start, DurationInSeconds = 3600 };
        _service.SaveAttending(series, _contactId, new EventAttending { Type = AttendingType.Maybe, StartDate = start.AddDays(3), EndDate = start.AddDays(3).AddHours(1) }, session);
        _service.SaveAttending(series, _contactId, new EventAttending { Type = AttendingType.NotVisit, StartDate = start.AddDays(5) }, session);
        Assert.Equal(2, _attendings.GetByEvents([series.Id], _contactId).Count);

        _service.SaveAttending(series, _contactId, new EventAttending { Type = AttendingType.WillVisit, StartDate = start.AddDays(1) }, session);
        _service.SaveAttending(series, _contactId, new EventAttending { Type = AttendingType.WillVisit, StartDate = start.AddDays(1) }, session);
        var left = _attendings.GetByEvents([series.Id], _contactId);
        var open = Assert.Single(left, x => x.EndDate == null);
        Assert.Equal(start.AddDays(1), open.StartDate);
        Assert.Equal(AttendingType.WillVisit, open.Type);
        // The reply for one occurrence has an end, so it stays: an open reply replaces only rows at
        // its start and open-ended rows after it.
        Assert.Contains(left, x => x.StartDate == start.AddDays(3) && x.Type == AttendingType.Maybe);
        Assert.Equal(2, left.Count);
    }
}
