using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для удаления папки
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class DeleteDirectoryMessage
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Идентификаторы удаляемых папок
    /// </summary>
    public long[] DirectoryIds { get; set; } = null!;

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;

    /// <summary>
    /// Признак полного удаления папки
    /// </summary>
    public bool IsFullDelete { get; set; }
}
