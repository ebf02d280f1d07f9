using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary> Параметры уведомления о миграции данных  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationDataMigrationParameters : UserNotificationParametersBase
{
    /// <summary> Тип миграции </summary>
    public MigrationMode Mode { get; set; }

    /// <summary> Количество файлов  </summary>
    public int TotalFiles { get; set; }

    /// <summary> Объём миграции  </summary>
    public long TotalBytes { get; set; }
}
