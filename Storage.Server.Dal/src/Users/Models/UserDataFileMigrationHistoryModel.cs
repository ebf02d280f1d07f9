namespace Storage.Server.Dal.Users.Models;

/// <summary>
/// Запись истории переноса файла пользователя
/// </summary>
public sealed class UserDataFileMigrationHistoryModel
{
    /// <summary>
    /// Id процесса переноса
    /// </summary>
    public long ProcessId { get; set; }

    /// <summary>
    /// Id документа
    /// </summary>
    public long DocumentId { get; set; }

    /// <summary>
    /// Признак успешного переноса
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Код ошибки
    /// </summary>
    public int ErrorCode { get; set; }

    /// <summary>
    /// Признак отката переноса
    /// </summary>
    public bool IsRolledBack { get; set; }

    /// <summary>
    /// Id документа, созданного при переносе
    /// </summary>
    public long? TargetDocumentId { get; set; }

    /// <summary>
    /// Id исходной папки
    /// </summary>
    public long? SourceDirectoryId { get; set; }
}
