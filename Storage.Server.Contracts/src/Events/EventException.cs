namespace Storage.Server.Contracts.Events;

/// <summary>
/// One deviation from a recurring series; Detail holds the altered event when the status is an edit
/// or move.
/// </summary>
public sealed class EventException
{
    public long Id { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public long OwnerId { get; set; }
    /// <summary> Идентификатор exception-события, созданного из базового события повторения. </summary>
    public long? DetailId { get; set; }
    public long FromRecurringId { get; set; }
    /// <summary> 1-Редактирование, 2-Удаление, 4-Перемещение </summary>
    public EventStatus Status { get; set; }

    /// <summary> Детали события </summary>
    public EventDetail Detail { get; set; }
    /// <summary>
    /// Canceled and Deleted both mean the occurrence no longer takes place.
    /// </summary>
    public bool IsDeletedOrCanceled => Status is EventStatus.Canceled or EventStatus.Deleted;
    public bool IsEditedOrMoved => Status is EventStatus.Edited or EventStatus.Moved;
}
