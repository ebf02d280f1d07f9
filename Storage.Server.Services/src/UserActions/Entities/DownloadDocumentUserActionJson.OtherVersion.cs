/*
 * Carries a link, a version and a DocumentInfo, deriving from the base class rather than from
 * DocumentUserActionJson.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DownloadDocumentUserActionJson : UserActionJsonBase
{
	public LinkItem Link { get; set; }
	public long Version { get; set; }
	public DocumentInfo Document { get; set; }
}
