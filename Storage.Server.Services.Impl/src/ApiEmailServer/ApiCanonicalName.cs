/*
 * Canonical-name record that the mail API returns when it is looked up by its RewriteTo value or
 * when a new one is added.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class ApiCanonicalName
{
    public long Id { get; set; }
    public string OriginalEmail { get; set; }
    public string RewriteTo { get; set; }
    public int Type { get; set; }
    public int Status { get; set; }
    public long? MtaServerId { get; set; }
}
