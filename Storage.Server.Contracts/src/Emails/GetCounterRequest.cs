namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Folders to count messages in: outbox folders are counted from the messages, the others from
/// the stored folder counters.
/// </summary>
public sealed class GetCounterRequest
{
    public List<long>? OutboxIds { get; set; }
    public List<long>? OtherIds { get; set; }

    /// <summary>
    /// Count threads (root messages) instead of single messages.
    /// </summary>
    public bool ShowThreads { get; set; }
}
