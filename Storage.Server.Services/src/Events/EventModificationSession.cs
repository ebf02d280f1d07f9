/*
 * Scope for changing events. It holds the database context, the owner and the modifier, the notify
 * channels and the source type, and it loads the owner's main calendar when it is constructed.
 * Callers record each calendar they touch with ChangeCalendar. Dispose then calls the repository's
 * Updated once for each recorded id, in the order they were recorded.
 */
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;

using ModelCalendar = Storage.Server.Contracts.Entities.Calendar.Calendar;

namespace Storage.Server.Services.Events;

public sealed class EventModificationSession:IDisposable
{
    public readonly ISessionContext DbContext;

    public readonly User EventOwner;

    public readonly User EventModifier;

    public EventModificationSession(ISessionContext dbContext, NotifyChannels notifies, User eventOwner, EventSourceType sourceType, ICalendarRepository repository, User modifier = null)
    {
        DbContext = dbContext;
        Notifies = notifies;
        SourceType = sourceType;
        EventOwner = eventOwner;
        // When no modifier is passed, the owner also counts as the modifier.
        EventModifier = modifier ?? eventOwner;
        _repository = repository;

        MainCalendar = _repository.GetMain(eventOwner, dbContext);
    }

    public NotifyChannels Notifies { get; set; }

    public EventSourceType SourceType { get; }

    public ModelCalendar MainCalendar { get; private set; }

    public void ChangeCalendar(long calendarId)
    {
        // Ids already recorded are skipped, so each calendar is reported at most once per Dispose.
        if (!_changed.Contains(calendarId))
        {
            _changed.Add(calendarId);
        }
    }
    public void Dispose()
    {
        // Updates are reported only when Dispose runs, and a second Dispose reports the same list
        // again because _changed is never cleared.
        ApplyChanges();
    }

    private void ApplyChanges()
    {
        foreach (var calendarId in _changed)
        {
            _repository.Updated(calendarId, DbContext);
        }
    }

    private readonly ICalendarRepository _repository;

    private readonly List<long> _changed = [];

}
