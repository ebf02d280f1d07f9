/*
 * Plain record of a stored file: name, MIME type, JSON, size, owner and status. It also holds
 * optional links to a storage, a directory and an external id, plus IsEncrypted and IsLocal flags.
 */
namespace Storage.Server.Dal.Files.Entities;

public class FileEntity
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string MimeType { get; set; }

    public string Json { get; set; }

    public long Size { get; set; }

    public string Description { get; set; }

    public long OwnerId { get; set; }

    public long? StorageId { get; set; }

    public DateTime? Timestamp { get; set; }
    public int AccessModifier { get; set; }

    public string ExternalId { get; set; }

    public FileStatus Status { get; set; }

    public long? DirectoryId { get; set; }

    public bool IsEncrypted { get; set; }
    public bool IsLocal { get; set; }
}
