/*
 * Pairs a server key, fixed at construction, with a settable status and timestamp.
 */
namespace Storage.Server.Services.Impl.Emails;

internal class SmtpServerStatus
{
    public SmtpServerStatus(string serverKey)
    {
        ServerKey = serverKey;
    }

    public string ServerKey { get; }

    public ServerStatus Status { get; set; }

    public DateTime Timestamp { get; set; }
}
