/*
 * Holds one document's preview as a Base64 string together with its preview status.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Services.Entities;

public sealed class FilePreviewResponse
{
    public long DocumentId { get; set; }

    public string Base64 { get; set; } = null!;

    public FilePreviewStatus Status { get; set; }
}
