using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Импортировать задачи проекта
/// </summary>
public sealed class ImportProjectRequest
{
    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User? User { get; set; }
}
