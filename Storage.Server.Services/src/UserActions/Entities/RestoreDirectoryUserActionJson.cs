using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов действия восстановления папки
/// </summary>
public sealed class RestoreDirectoryUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Директория для восстановления
    /// </summary>
    public DocumentDirectory ToDirectory { get; set; }
    /// <summary>
    /// Изначальная текущая директория
    /// </summary>
    public DocumentDirectory Directory { get; set; }
    /// <summary>
    /// Identifier of the background task that carries out the restore, if the restore runs as a
    /// task.
    /// </summary>
    public long TaskId { get; set; }
}
