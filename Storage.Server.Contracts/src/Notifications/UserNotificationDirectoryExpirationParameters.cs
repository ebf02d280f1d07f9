using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>  Параметры уведомления об автоматической очистке папки (корзины) по истечению срока её жизни  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserNotificationDirectoryExpirationParameters : UserNotificationParametersBase
{
    /// <summary> За сколько дней до истечения срока жизни папки автоматической очистки пришло уведомление  </summary>
    public int DaysUntilExpiration { get; set; }

    /// <summary>  Количество удалённых папок  </summary>
    public int DirectoryCount { get; set; }

    /// <summary>  Количество удалённых документов  </summary>
    public int DocumentCount { get; set; }

    /// <summary>  Перечень папок и документов, герерируем в task </summary>
    public string? ExpiringItemsSummary { get; set; }
}
