using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Notifications;

/// <summary>  Параметры уведомления о скором наступлении события (встречи, собрания, и т.д.)  </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class UserEventNotificationParameters : UserEventNotificationBaseParameters
{

    /// <summary> Дата, когда событие начнётся </summary>
    public DateTime StartsAt { get; set; }

    /// <summary> Время до начала встречи </summary>
    public TimeSpan TimeUntilStart { get; set; }

    /// <summary> Дата начала (и окончания), если встреча в течение дня </summary>
    public DateTime EventStartDate { get; set; }

    /// <summary>  Идентификатор события</summary>
    public long EventId { get; set; }

    /// <summary> Комментарий </summary>
    public string? Comment { get; set; }

    /// <summary> Место (адрес, место встречи, и т.п.) </summary>
    public string? Place { get; set; }
}
