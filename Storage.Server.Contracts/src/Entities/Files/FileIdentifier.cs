namespace Storage.Server.Contracts.Entities.Files;

/// <summary>
/// Идентификатор файла 
/// </summary>
public sealed class FileIdentifier
{
    /// <summary>
    /// Идентификатор файла 
    /// </summary>
    public long FileId { get; set; }
    
    /// <summary>
    /// Идентификатор хранилища, которому нужен файл
    /// </summary>
    public long TargetStorageId { get; set; }

    public FileIdentifier() { }
}
