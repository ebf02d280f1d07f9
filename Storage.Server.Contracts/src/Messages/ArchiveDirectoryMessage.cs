using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для архивации папки
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ArchiveDirectoryMessage
{
    /// <summary>
    /// Список вложенных папок удалямых папок
    /// </summary>
    public List<long>? SubDirectoryIds { get; set; }

    /// <summary>
    /// Список вложенных документов удалямых папок (включая документы из вложенных папок)
    /// </summary>
    public List<long>? DocumentIds { get; set; }

    /// <summary>
    /// Идентификаторы удаляемых папок
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;

    /// <summary>
    ///  Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Ccылка для доступа в согласованном архиве
    /// </summary>
    public LinkItem? AccessLink { get; set; }

    /// <summary>
    /// Cгенерированный код папки назначения в согласованном архиве
    /// </summary>
    public long DestId { get; set; }
}
