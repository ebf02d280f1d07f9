using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для создания архива папки
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class CreateArchiveDirectoryMessage
{
    /// <summary>
    /// Список вложенных папок удаляемых папок
    /// </summary>
    public List<long>? SubDirectoryIds { get; set; }

    /// <summary>
    /// Список вложенных документов удаляемых папок (включая документы из вложенных папок)
    /// </summary>
    public List<long>? DocumentIds { get; set; }

    /// <summary>
    /// Идентификаторы удаляемых папок
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Идентификатор папки назначения
    /// </summary>
    public long DestDirId { get; set; }

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;
}
