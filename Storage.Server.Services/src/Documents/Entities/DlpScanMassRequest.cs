using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Запрос для массового сканирования документов DLP
/// </summary>
public sealed class DlpScanMassRequest
{
    /// <summary>
    /// Файлы для сканирования
    /// </summary>
    public ICollection<FileEntity> Files { get; set; }

    /// <summary>
    /// Документы для сканирования
    /// </summary>
    public ICollection<DocumentInfo> Documents { get; set; }

    /// <summary>
    /// Айди файла, который вызвал проверку
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Директория модуля
    /// </summary>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    /// Идентификатор пользователя — источника отправки
    /// </summary>
    public long? CustomerId { get; set; }

    /// <summary>
    /// Действие сканирования
    /// </summary>
    public DlpScanActions Action { get; set; }

    /// <summary>
    /// Модуль, в котором вызвано сканирование
    /// </summary>
    public Modules? Module { get; set; }
}
