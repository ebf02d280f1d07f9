using System.Diagnostics.CodeAnalysis;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Сообщение для выгрузки данных из ЦС
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ExportDataFromCsMessage
{
    /// <summary>
    /// Признак календаря
    /// </summary>
    public bool CalendarOnly { get; set; }

    /// <summary>
    /// Id предыдущего плагина выгрузки
    /// </summary>
    public string Guid { get; set; } = null!;

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Id заказчика пользователя
    /// </summary>
    public string? CsUserId { get; set; }

    /// <summary>
    /// Выгружать только файлы
    /// </summary>
    public bool OnlyFiles { get; set; }

    /// <summary>
    /// Выгружать только пользователей
    /// </summary>
    public bool OnlyUsers { get; set; }

    /// <summary>
    /// Id задачи
    /// </summary>
    public long TaskId { get; set; }
}
