/*
 * Holds a DocumentInfo, its origin name, and the data-layer directories before and after the move.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class MoveDocumentUserActionJson : UserActionJsonBase
{
	public DocumentInfo Document { get; set; }
	public string OriginDocumentName { get; set; }
	public DocumentDirectory OldDirectory { get; set; }
	public DocumentDirectory NewDirectory { get; set; }
}
