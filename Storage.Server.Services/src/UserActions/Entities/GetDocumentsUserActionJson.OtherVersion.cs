/*
 * Holds one DocumentDirectoryDataModel, named Directory, on the shared base.
 */
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class GetDocumentsUserActionJson : UserActionJsonBase
{
	public DocumentDirectoryDataModel Directory { get; set; }
}
