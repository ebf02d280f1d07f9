/*
 * Holds one stored file: name, MIME type, size, owner, optional storage and directory, status,
 * access modifier, external id, encryption and local flags, plus a free JSON field.
 */
using System;

namespace Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Not sealed, unlike most entities here.
    /// </summary>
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
}
