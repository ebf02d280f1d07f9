using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления о результате DLP-проверки для администратора </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationDlpParameters : UserNotificationParametersBase
{
    /// <summary> Название роли администратора DLP </summary>
    public string? RoleName { get; set; }

    /// <summary> Имя пользователя, вызвавшего проверку </summary>
    public string? TargetUserName { get; set; }

    /// <summary> Идентификатор папки, указанной при ручном запуске проверки. Null - запуск по всей базе </summary>
    public long? DirectoryId { get; set; }

    /// <summary> Идентификатор документа, указанный при ручном запуске проверки. Null - проверяется вся папка или вся база.  </summary>
    public long? DocumentId { get; set; }

    /// <summary> Путь к папке, указанной при ручном запуске проверки. Null - запуск по всей базе  </summary>
    public string? DirectoryPath { get; set; }

    /// <summary> Действие с файлом, обнаруженным при проверке </summary>
    public DlpScanActions Action { get; set; }

    /// <summary> Результат действия с файлом, обнаруженным при проверке </summary>
    public string ActionDescription { get; set; } = null!;

    /// <summary> Состояние проверки файла </summary>
    public FileDlpProcessingStatus Status { get; set; }

    /// <summary> Сообщение результата проверки </summary>
    public string? ResultMessage { get; set; } = null!;

    /// <summary> Ссылка на скачивание документа из персонального облака пользователя (если настроено) </summary>
    public string? DownloadUrl { get; set; }

    /// <summary> Ссылка на скачивание документа из внешнего ссылочного доступа </summary>
    public string? ExternalLinkUrl { get; set; }
}
