namespace Storage.Server.Dal.Users.Models;

/// <summary>
/// Строка отчета по переносу файлов пользователя
/// </summary>
public sealed class UserDataFileMigrationHistoryReportItem
{
    /// <summary>
    /// Id документа
    /// </summary>
    public long DocumentId { get; set; }

    /// <summary>
    /// Наименование документа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Размер в байтах
    /// </summary>
    public long? SizeBytes { get; set; }

    /// <summary>
    /// Признак успешного переноса
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Признак отката переноса
    /// </summary>
    public bool IsRolledBack { get; set; }

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Код ошибки
    /// </summary>
    public int ErrorCode { get; set; }
}
