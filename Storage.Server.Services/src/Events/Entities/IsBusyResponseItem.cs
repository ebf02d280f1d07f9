/*
 * Per-contact busy flag with a list of short event entries. The included comparer treats two
 * entries as equal when Id, StartDate and EndDate all match, and it ignores calendar, name and
 * organizer.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class IsBusyResponseItem
{
    public long ContactId { get; set; }

    public bool IsBusy { get; set; }

    public List<FreeBusyShortEvent> Items { get; set; }
}

public sealed class FreeBusyShortEvent
{
    public long CalendarId { get; set; }

    public long Id { get; set; }

    /// <summary>
    /// Наименование события
    /// </summary>
    public string Name { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public EventOrganizerModel Organizer { get; set; }
}

public sealed class FreeBusyShortEventComaprator:IEqualityComparer<FreeBusyShortEvent>
{
    public bool Equals(FreeBusyShortEvent firstEvent, FreeBusyShortEvent secondEvent)
    {
        // The same reference, including two nulls, counts as equal, while exactly one null counts
        // as unequal.
        if (ReferenceEquals(firstEvent,secondEvent))
            return true;

        if (firstEvent is null)
            return false;

        if (secondEvent is null)
            return false;

        if (firstEvent.GetType() != secondEvent.GetType())
            return false;

        return firstEvent.Id == secondEvent.Id
               && firstEvent.StartDate == secondEvent.StartDate
               && firstEvent.EndDate == secondEvent.EndDate;
    }

    public int GetHashCode(FreeBusyShortEvent obj)
    {
        ArgumentNullException.ThrowIfNull(obj);

        // Hashing only Id keeps equal entries in the same bucket; two dates of one event share a
        // hash but still compare unequal, and a null argument throws.
        return obj.Id.GetHashCode();
    }
}
