namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Search conditions for e-mail messages; text fields match as substrings, and every condition
/// left null is not applied.
/// </summary>
public sealed class SearchEmailContext
{
    /// <summary>
    /// Text looked for in the sender, recipients, subject and body.
    /// </summary>
    public string? Query { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool? HasAttachments { get; set; }
    public bool? IsImportant { get; set; }
    public bool? WasRead { get; set; }

    /// <summary>
    /// Message size in bytes, compared with <see cref="CompareType"/>.
    /// </summary>
    public long? Size { get; set; }
    public CompareType CompareType { get; set; } = CompareType.Equal;

    public List<string>? Labels { get; set; }
    public List<long>? FolderIds { get; set; }
}
