namespace Storage.Server.Controllers.Models.Events;

/// <summary>
/// Cancels an event, or one instance of a recurring event when RecurrenceId is given.
/// </summary>
public sealed class CancelEventRequestData
{
    public long EventId { get; set; }

    /// <summary>
    /// For changes in the recurring event match this for the instance date
    /// </summary>
    public DateTime? RecurrenceId { get; set; }
}
