using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Input for checking whether a file of the given size fits the quotas of a directory.
/// </summary>
public sealed class CheckDirectoryQuotaRequest
{
    /// <summary>
    /// Пользователь, если пусто, то системная папка, квоты не применяются
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Директория, на которую устанавливается ограничение. Для Folder обязательно указываем RootDirectoryId
    /// </summary>
    public DocumentDirectory Directory { get; set; }

    /// <summary>
    /// Размер файла
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Является ли папка корневой и проверить из нее родительские квоты или только их
    /// </summary>
    public bool UseOnlyTargetDirectoryQuota { get; set; }
}
