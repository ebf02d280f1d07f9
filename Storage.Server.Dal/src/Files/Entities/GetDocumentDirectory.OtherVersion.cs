using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Directory filter; the bool switches default to false, so a bare request is non-recursive and
/// excludes deleted records.
/// </summary>
public sealed class GetDocumentDirectory : GetWithAccessRights
{
    public long[] Ids { get; set; }

    public DirectoryType? Type { get; set; }

    /// <summary>
    /// Типы каталогов для исключения из выборки (IN вместо OR). При отсутствии configurationModule
    /// добавляется дефолтный список спец.каталогов.
    /// </summary>
    public DirectoryType[] ExcludedDirectoryTypes { get; set; }

    /// <summary>
    /// Список корневых каталогов, что нужно скрыть
    /// </summary>
    public long[] ExcludedDirectoryRootIds { get; set; }

    /// <summary>
    /// When true, the query also walks nested directories.
    /// </summary>
    public bool IsRecursive { get; set; } = false;

    public bool IsDelete { get; set; } = false;

    public bool OnlyChildren { get; set; } = false;

    public bool OnlyIds { get; set; } = false;

    public string Like { get; set; }

    public string Name { get; set; }

    public long? ParentId { get; set; }

    /// <summary>
    /// Nullable so that null means no filter on rights.
    /// </summary>
    public bool? HasNotRights { get; set; }

    /// <summary>
    /// Size and Offset are nullable; null leaves paging off.
    /// </summary>
    public int? Size { get; set; }

    public int? Offset { get; set; }

    public bool SharedToMe { get; set; }

    public bool SharedByMe { get; set; }

    /// <summary>
    /// Дополнительно учитывать скрытые каталоги (con-#10827726).
    /// Используется для инвентаризации хранилища: если файлы скрытых каталогов попадут в сборку файлов без метадаты,
    /// импорт в Couchbase зарегистрирует их как временные и запустит очистку вложений без привязки к документу.
    /// </summary>
    public bool IncludeHidden { get; set; }
}
