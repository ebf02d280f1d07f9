/*
 * Base for document actions. It holds a DocumentInfo plus optional rename, file replacement, move
 * target, new document id and archive fields. DocumentOpenUserActionJson and
 * DownloadDocumentByLinkUserActionJson derive from it.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public class DocumentUserActionJson : UserActionJsonBase
{
	public DocumentInfo Document { get; set; }
	public string NewName { get; set; }

	//File
	public long? PrevFileId { get; set; }
	public long? FileId { get; set; }
	public string Name { get; set; }
	public long? ToDirectoryId { get; set; }
	public string ToDirectoryName { get; set; }
	public long? NewDocumentId { get; set; }
	public string ArchiveName { get; set; }
	public long? ArchiveId { get; set; }
}
