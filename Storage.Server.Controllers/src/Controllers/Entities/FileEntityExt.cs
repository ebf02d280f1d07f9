/*
 * FileEntity extended for responses with a DLP scan-required flag, the upload DLP status, and an
 * optional URL.
 */
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Controllers.Controllers.Entities;

public class FileEntityExt : FileEntity
{
    public bool DlpScanRequired { get; set; }

    public DlpUploadStatus UploadDlpStatus { get; set; }

    public string? Url { get; set; }
}
