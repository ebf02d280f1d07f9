/*
 * Data carrier for adding a document. GetDocName returns Name when set, otherwise the nested
 * Request's Name, otherwise null.
 */
namespace Storage.Server.Services.UserActions.Entities;

public sealed class AddDocumentUserActionJson : UserActionJsonBase
{
	public string GetDocName() => Name ?? Request?.Name;

	public long? DirectoryId { get; set; }
	public string Name { get; set; }
	public string MimeType { get; set; }
	public string DirectoryName { get; set; }
	public long Id { get; set; }
	public AddDocumentUserActionJson Request { get; set; }
}
