/*
 * Flat copy of a document's fields, including file ids for the original, preview and offline
 * files, Status as a raw int, and the directory name. Nullable ids and dates may be absent, while
 * non-nullable fields such as FileId, DirectoryId and Size read as zero when unset.
 */
using System;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DeleteDocumentUserActionJson : UserActionJsonBase
{
	public long Id { get; set; }
	public long FileId { get; set; }
	public string Hash { get; set; }
	public string Name { get; set; }
	public string Description { get; set; }
	public long DirectoryId { get; set; }
	public DateTime? Timestamp { get; set; }
	public DateTime? Date { get; set; }
	public int Status { get; set; }
	public DocumentType Type { get; set; }
	public long? Favorite { get; set; }
	public long? Read { get; set; }
	public long Size { get; set; }
	public long? OwnerId { get; set; }
	public string MimeType { get; set; }
	public string OriginalMimeType { get; set; }
	public long? OriginalFileId { get; set; }
	public long? PreviewFileId { get; set; }
	public long? OfflineFileId { get; set; }
	public string DirectoryName { get; set; }
}
