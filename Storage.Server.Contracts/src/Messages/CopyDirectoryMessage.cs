using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для копирования папки
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class CopyDirectoryMessage
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Идентификаторы объектов для копирования
    /// </summary>
    public List<long>? Items { get; set; }

    /// <summary>
    /// Идентификатор папки, в которую нужно перенести объекты
    /// </summary>
    public long ToDirectoryId { get; set; }

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;

    /// <summary>
    /// Правила копирования
    /// </summary>
    public CopyRules Rule { get; set; }
}
