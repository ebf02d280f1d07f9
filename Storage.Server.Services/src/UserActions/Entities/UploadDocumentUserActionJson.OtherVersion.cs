/*
 * Records an upload: the request as an object, FileId and ExitstFileId, the DocumentInfo, and the
 * target directory's id and name.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class UploadDocumentUserActionJson : UserActionJsonBase
{
	public object Request { get; set; }
	public long? FileId { get; set; }
	public long? ExitstFileId { get; set; }
	public DocumentInfo Document { get; set; }
	public long? DirectoryId { get; set; }
	public string DirectoryName { get; set; }
}
