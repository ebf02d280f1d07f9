using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// DTO для передачи данных о записе на уровне репозитория. 
/// </summary>
public sealed class DocumentDirectory
{
    /// <summary>
    /// Уникальный число идентификатор объекта репозитория.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование объекта репозитория.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Not copied selectively: Clone carries Hash as is, so a clone shares the source's hash.
    /// </summary>
    public string Hash { get; set; }

    /// <summary>
    /// Цвет объекта.
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    /// Описание объекта репозитория
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Идентификатор родительского объекта репозитория
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Порядок следования в списке
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Тип объекта репозитория
    /// </summary>
    public DirectoryType Type { get; set; }

    /// <summary>
    /// Идентификатор клиента
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Идентификатор иконки
    /// </summary>
    public long? IconId { get; set; }

    /// <summary>
    /// Признак удаления
    /// </summary>
    public bool IsDeleted { get; set; }

    public long? PatternId { get; set; }

    public long? OwnerId { get; set; }

    public long? AuthorId { get; set; }

    public DateTime? Timestamp { get; set; }

    public DateTime? Date { get; set; }

    public bool SendNotification { get; set; }

    public bool HasRights { get; set; }

    public long? Size { get; set; }

    /// <summary>
    /// Идентификатор папки источника (для скрытых реляций couchbase)
    /// </summary>
    public long? SourceParentId { get; set; }

    /// <summary>
    /// Клонировать объект
    /// <remarks>Id, Date, Color, HasRights, Size - не копируются</remarks>
    /// </summary>
    public DocumentDirectory Clone()
    {
        // Id, Date, Color, HasRights and Size are left at defaults, so the copy must be saved as a
        // new record and those values set again if needed.
        return new DocumentDirectory
        {
            CustomerId = CustomerId,
            Description = Description,
            Hash = Hash,
            IconId = IconId,
            IsDeleted = IsDeleted,
            PatternId = PatternId,
            OwnerId = OwnerId,
            AuthorId = AuthorId,
            Timestamp = Timestamp,
            SendNotification = SendNotification,
            Type = Type,
            Name = Name,
            Order = Order,
            ParentId = ParentId,
            SourceParentId = SourceParentId
        };
    }

    /// <summary>
    /// Name and Id joined by a semicolon, e.g. "Reports;42".
    /// </summary>
    public override string ToString()
    {
        return $"{Name};{Id}";
    }
}
