namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов папок
/// </summary>
public sealed class DirectoryUserActionJson : DeleteDirectoryUserActionJson
{
    /// <summary>
    /// Идентификатор папки
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Название папки
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор родительской папки
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Название родительской папки
    /// </summary>
    public string ParentName { get; set; }

    /// <summary>
    /// Новое название папки при переименовании
    /// </summary>
    public string NewName { get; set; }

    /// <summary>
    /// Идентификатор папки в которую перемещают папку
    /// </summary>
    public long? ToDirectoryId { get; set; }

    /// <summary>
    /// Название папки в которую перемещают папку
    /// </summary>
    public string ToDirectoryName { get; set; }

    /// <summary>
    /// Название выгружаемого архива с папкой
    /// </summary>
    public string ArchiveName { get; set; }

    /// <summary>
    /// Идентификатор выгружаемого архива с папкой
    /// </summary>
    public long? ArchiveId { get; set; }
}
