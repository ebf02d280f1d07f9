/*
 * Mail domain record read from the mail API's paged domain list. Status reuses the shared settings
 * status enum, and Timestamp and Modified may be absent.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public class ApiEmailDomain
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Type { get; set; }
    public CommonSettingsStatus Status { get; set; }
    public string Author { get; set; }
    public long AuthorId { get; set; }
    public string AuthorChanges { get; set; }
    public long AuthorChangesId { get; set; }
    public string Organization { get; set; }
    public DateTime? Timestamp { get; set; }
    public DateTime? Modified { get; set; }
    public bool IsDefault { get; set; }
}
