namespace Storage.Server.Dal.Core;

/// <summary>
/// Size and count of one owner's files of one mime type.
/// </summary>
public sealed class UserStatistics
{
    /// <summary>
    /// Size
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Count
    /// </summary>
    public long Count { get; set; }

    /// <summary>
    /// OwnerId
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// MimeType
    /// </summary>
    public string MimeType { get; set; }
}
