namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
/// Сводная информация о папке (пример - репликация IMAP)
/// </summary>
public class FolderStat
{
    /// <summary>
    /// MaxUid and Count are int, while message Uid is long.
    /// </summary>
    public int MaxUid { get; set; }
    public int Count { get; set; }
}
