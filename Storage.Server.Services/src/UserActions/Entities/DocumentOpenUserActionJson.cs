/*
 * Extends DocumentUserActionJson with the request and response as untyped objects, plus the link,
 * session and link ids, document name, path, organization and anonymity flag.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DocumentOpenUserActionJson : DocumentUserActionJson
{
	public object Request {get;set;}
	public object Response {get;set;}
	public LinkItem Link {get;set;}
	public string MonitoringSessionId {get;set;}
	public long? LinkId {get;set;}
	public string DocumentName { get; set; }
	public string DocumentPath { get; set; }
	public string OrganizationName { get; set; }
	public bool IsAnonymous { get; set; }
}
