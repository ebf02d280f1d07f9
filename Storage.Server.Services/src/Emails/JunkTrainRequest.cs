namespace Storage.Server.Services.Emails;

/// <summary>
/// Marks messages as spam or not spam, to train the mailbox's junk filter.
/// </summary>
public sealed class JunkTrainRequest
{
    /// <summary>
    /// Messages to learn from.
    /// </summary>
    public List<long> MessageIds { get; set; }

    /// <summary>
    /// The messages are spam (true) or not spam (false).
    /// </summary>
    public bool IsSpam { get; set; }
}
