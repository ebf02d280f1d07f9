/*
 * Service-level view of a file: its id, name, status, MIME type, size, description, owner,
 * optional timestamp, access modifier, encryption and local flags, and DLP scan requirement and
 * upload status.
 */
using System;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Files.Entities;

public sealed class FileDataModel
{
    public long Id { get; set; }

    public string Name { get; set; }

    public FileStatus Status { get; set; }

    public string MimeType { get; set; }

    public long Size { get; set; }

    public string Description { get; set; }

    public long OwnerId { get; set; }

    public DateTime? Timestamp { get; set; }

    public FileAccessModifier AccessModifier { get; set; }

    public bool IsEncrypted { get; set; }

    public bool IsLocal { get; set; }

    public bool DlpScanRequired { get; set; }

    public DlpUploadStatus UploadDlpStatus { get; set; }
}
