/*
 * Tracks a monitored document session. It stores callback, participant and session keys, the
 * document and user ids, an optional link and customer, the user, organization and document names,
 * the document path and the time the document was opened. It also keeps the last version id and
 * whether an edit was saved, with the edit time.
 */
namespace Storage.Server.Dal.UserActions.Entities;

public sealed class DocumentMonitoringSession
{
    public long Id { get; set; }

    public string CallbackKey { get; set; }

    public string ParticipantKey { get; set; }

    public string MonitoringSessionId { get; set; }

    public long DocumentId { get; set; }

    public long UserId { get; set; }

    public long? LinkId { get; set; }

    public int? CustomerId { get; set; }

    public string UserName { get; set; }

    public string OrganizationName { get; set; }

    public string DocumentName { get; set; }

    public string DocumentPath { get; set; }

    public DateTime OpenedAt { get; set; }

    public long? LastVersionId { get; set; }

    public bool EditSaved { get; set; }

    public DateTime? EditAt { get; set; }
}
