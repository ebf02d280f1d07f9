/*
 * Bundles the inputs for a batch DLP scan: file entities and document infos, a single FileId, the
 * Directory, an optional CustomerId and Module, and the DlpScanActions value to apply.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities;

public sealed class DlpScanMassRequest
{
    public ICollection<FileEntity> Files { get; set; }
    public ICollection<DocumentInfo> Documents { get; set; }
    public long FileId { get; set; }
    public DocumentDirectory Directory { get; set; }
    public long? CustomerId { get; set; }
    public DlpScanActions Action { get; set; }
    public Modules? Module { get; set; }
}
