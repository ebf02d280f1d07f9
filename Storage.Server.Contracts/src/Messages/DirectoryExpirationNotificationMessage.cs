using Storage.Server.Contracts.ServerSettings;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение для отправки уведомлений об истечении срока хранения файлов в папке
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class DirectoryExpirationNotificationMessage
{
    /// <summary>
    /// Id владельца папки (контакта или заказчика)
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Тип владельца (Contact или Customer)
    /// </summary>
    public EntityTypes OwnerType { get; set; }

    /// <summary>
    /// Id папки, для которой нужно отправить уведомление
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Период до истечения срока хранения папки
    /// </summary>
    public ClearDirectoryNotifyPeriods PeriodUntilExpiration { get; set; }

    /// <summary>
    /// Дата, когда необходимо отправить уведомление
    /// </summary>
    public DateTime NotificationDate { get; set; }

    /// <summary>
    /// Id папок, которые истекают
    /// </summary>
    public ICollection<long> ExpiringDirectoryIds { get; set; }

    /// <summary>
    /// Id документов, которые истекают
    /// </summary>
    public ICollection<long> ExpiringDocumentIds { get; set; }

    /// <summary>
    /// Наименования элементов, которые будут удаляться
    /// </summary>
    public ICollection<string> ExpiringItemNames { get; set; }
}
