/*
 * Forwarding entry linking a Source to a Destination, with an optional GroupId.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class MailForwarding
{
    public long Id { get; set; }
    public string? Source { get; set; }
    public string? Destination { get; set; }
    public long? GroupId { get; set; }
}
