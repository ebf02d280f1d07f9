namespace Storage.Server.Dal.FileGroups.Entities;

/// <summary>
/// Группа файлов для регулирования политики расположения в файловом хранилище
/// </summary>
public sealed class FileGroup
{
    /// <summary>
    /// Идентификатор записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор клиента
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Наименование группы
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Признак системной записи
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Идентификатор создателя
    /// </summary>
    public long? CreatedBy { get; set; }

    /// <summary>
    /// Дата изменения
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Идентификатор изменившего
    /// </summary>
    public long? UpdatedBy { get; set; }

    /// <summary>
    /// Признак удаления
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Маски имен файлов, разделенные |, подлежащих к обработке. Пустое значение трактуется как "Все файлы".
    /// </summary>
    public string IncludeFilesMask { get; set; }

    /// <summary>
    /// Маски имен, разделенные |, которые необходимо исключить из обработки в первую очередь.
    /// Пустое значение трактуется как отсутствие исключения файлов.
    /// </summary>
    public string ExcludeFilesMask { get; set; }

    /// <summary>
    /// Проверка по mime-type файла
    /// </summary>
    public string MimeTypeCheck { get; set; }
}
