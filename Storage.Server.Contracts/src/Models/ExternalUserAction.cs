using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Событие аудита для отправки во внешние системы 
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ExternalUserAction
{
    /// <summary>
    /// Целевой пользователь
    /// </summary>
    public string? User { get; set; }

    /// <summary>
    /// Id целевого пользователя
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Дата и время действия
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Ip-адрес
    /// </summary>
    public string? Ip { get; set; }

    /// <summary>
    /// UA пользовательского браузера
    /// </summary>
    public string? UserAgent { get; set; }

    /// <summary>
    /// Код события
    /// </summary>
    public string? EventCode { get; set; }

    /// <summary>
    /// Идентификатор заказчика
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Детализированные параметры на разных языках
    /// </summary>
    public List<ExternalUserActionCultureDetails>? Details { get; set; }
}


/// <summary>
/// Детализированные параметры с конкретным языком
/// </summary>
/// <remarks>Тайтл и описание приходят из вызывающей системы на определённом языке культуры</remarks>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Совместимость")]
public sealed class ExternalUserActionCultureDetails
{
    /// <summary>
    /// Культура - ru-RU или en-US
    /// </summary>
    public string? Culture { get; set; }

    /// <summary>
    /// Детализированное описание, включающее в себя тайтл 
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Тайтл события
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Источник события
    /// </summary>
    public string? System { get; set; }
}
