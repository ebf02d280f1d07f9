/*
 * Snapshot of one action on an event: the acting user and the event they see, the calendar, its
 * owner, the original and modified events, and two access types. The constructor throws
 * ArgumentNullException for a null user, event, calendar, owner or original event. It accepts a
 * null modifiedEvent, and it works out two flags from its inputs.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;

using ModelCalendar = Storage.Server.Contracts.Entities.Calendar.Calendar;

namespace Storage.Server.Services.Events.Entities;

public sealed record EventActorSession
{
    /// <summary>
    /// The derived flags are computed only here, so a with-expression that replaces
    /// InteractiveUser, Owner or either event keeps the old flag values unless the flags are set
    /// too.
    /// </summary>
    public EventActorSession(
        User interactiveUser,
        EventDetail interactiveEvent,
        Storage.Server.Contracts.Entities.Calendar.Calendar calendar,
        User owner,
        EventDetail originalEvent,
        EventDetail modifiedEvent,
        AccessType interactiveEventAccessType,
        AccessType originalEventAccessType)
    {
        ArgumentNullException.ThrowIfNull(interactiveUser);
        ArgumentNullException.ThrowIfNull(interactiveEvent);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(originalEvent);

        InteractiveUser = interactiveUser;
        InteractiveEvent = interactiveEvent;
        Calendar = calendar;
        Owner = owner;
        OriginalEvent = originalEvent;
        // ModifiedEvent is the only reference that is not null-checked, so readers must allow for
        // null.
        ModifiedEvent = modifiedEvent;
        InteractiveEventAccessType = interactiveEventAccessType;
        OriginalEventAccessType = originalEventAccessType;
        // Compares ids, not references: user 7 acting on an owner with Id 9 gives true, and the
        // owner acting on their own event gives false.
        InteractiveUserIsDelegate = InteractiveUser.Id != owner.Id;
        // A link has a positive OriginalId that points at the original event's Id; an
        // OriginalId of 0 never counts as a link.
        InteractiveEventIsLink = interactiveEvent.OriginalId > 0 && originalEvent.Id == interactiveEvent.OriginalId;
    }

    public User InteractiveUser { get; init; }

    public EventDetail InteractiveEvent { get; init; }

    public bool InteractiveUserIsDelegate { get; init; }

    public bool InteractiveEventIsLink { get; init; }

    public ModelCalendar Calendar { get; init; }

    public User Owner { get; init; }

    public EventDetail OriginalEvent { get; init; }

    public EventDetail ModifiedEvent { get; init; }

    public AccessType InteractiveEventAccessType { get; init; }

    public AccessType OriginalEventAccessType { get; init; }
}
