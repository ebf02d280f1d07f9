/*
 * Adds the LinkItem used and a Version number to DocumentUserActionJson.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DownloadDocumentByLinkUserActionJson : DocumentUserActionJson
{
	public LinkItem Link { get; set; }
	public long Version { get; set; }
}
