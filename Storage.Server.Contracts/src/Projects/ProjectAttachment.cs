namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Вложение проекта
/// </summary>
public sealed class ProjectAttachment
{
    /// <summary>
    /// Идентификатор 
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public long FileId { get; set; }
    
    /// <summary>
    /// Идентификатор создателя вложения
    /// </summary>
    public long OwnerId { get; set; }
    
    /// <summary>
    /// Контрольная сумма
    /// </summary>
    public string? Hash { get; set; }
    
    /// <summary>
    /// MIME-тип файла
    /// </summary>
    public string? MimeType { get; set; }
    
    /// <summary>
    /// Размер файла
    /// </summary>
    public long Size { get; set; }
    
    /// <summary>
    /// Идентификатор откуда вложен файл
    /// </summary>
    public long EntityId { get; set; }
    
    /// <summary>
    /// Тип сущности, к которой привязано вложение
    /// </summary>
    public EntityTypes EntityType { get; set; }
    
    /// <summary>
    /// Имя файла
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Тип вложения
    /// </summary>
    public ProjectAttachmentType Type { get; set; }

    /// <summary>
    /// Дата создания файла
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// Id проекта
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Url аттача
    /// </summary>
    public string Url => $"/api/v1/Project/Attachment?Id={Id}";

    /// <summary>
    /// Id превью аттача
    /// </summary>
    public long? PreviewFileId { get; set; }
}
