/*
 * Describes collaboration on one document between PeriodStart and PeriodEnd, plus a participant
 * list. Each DocumentCollaborationParticipantJson is a plain record with a key, a user id, a name
 * and an anonymity flag. Participants is not initialized, so it stays null unless assigned.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DocumentCollaborationUserActionJson : UserActionJsonBase
{
	public long DocumentId { get; set; }
	public string DocumentName { get; set; }
	public string DocumentPath { get; set; }
	public string OrganizationName { get; set; }
	public DateTime PeriodStart { get; set; }
	public DateTime PeriodEnd { get; set; }
	public List<DocumentCollaborationParticipantJson> Participants { get; set; }
}

public sealed class DocumentCollaborationParticipantJson
{
	public string ParticipantKey { get; set; }
	public long UserId { get; set; }
	public string UserName { get; set; }
	public bool IsAnonymous { get; set; }
}
