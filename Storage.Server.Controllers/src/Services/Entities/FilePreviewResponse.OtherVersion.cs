/*
 * One document's preview outcome: optional Base64 content and its FilePreviewStatus.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Services.Entities;

public sealed class FilePreviewResponse
{
	public long DocumentId { get; set; }
	public string? Base64 { get; set; }
	public FilePreviewStatus Status { get; set; }
}
