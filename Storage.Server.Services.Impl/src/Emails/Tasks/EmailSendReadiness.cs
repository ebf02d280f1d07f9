/*
 * Whether an e-mail can be sent now: ready, not configured, or postponed.
 */
namespace Storage.Server.Services.Impl.Emails.Tasks;

public enum EmailSendReadiness
{
    Ready = 0,
    NotConfigured = 1,
    Postponed = 2,
}
