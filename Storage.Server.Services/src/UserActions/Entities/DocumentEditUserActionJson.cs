/*
 * Records an edit on one document: the request as an untyped object, the link, a Users string, a
 * monitoring session id, optional link and version ids, the path, the organization and an
 * anonymity flag.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DocumentEditUserActionJson : UserActionJsonBase
{
	public object Request { get; set; }
	public LinkItem Link { get; set; }
	public string Users { get; set; }
	public long DocumentId { get; set; }
	public string DocumentName { get; set; }
	public string MonitoringSessionId { get; set; }
	public long? LinkId { get; set; }
	public long? VersionId { get; set; }
	public string DocumentPath { get; set; }
	public string OrganizationName { get; set; }
	public bool IsAnonymous { get; set; }
}
