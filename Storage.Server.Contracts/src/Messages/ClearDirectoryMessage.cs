using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Модель для описания запроса для очистки папки
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ClearDirectoryMessage
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; } = null!;

    /// <summary>
    /// Идентификаторы папок для очистки
    /// </summary>
    public long[] DirectoryIds { get; set; } = null!;

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;
}
