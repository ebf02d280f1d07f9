/*
 * Pairs a DocumentDirectoryRequest with a LinkItem on the shared base, with properties only.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DirectoryOpenUidUserActionJson : UserActionJsonBase
{
	public DocumentDirectoryRequest Request { get; set; }
	public LinkItem Link { get; set; }
}
