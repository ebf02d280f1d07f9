/*
 * Filter posted to the user list endpoint. The text pattern and each id collection are optional,
 * and Offset and Count select a page.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class MailUserRequest
{
    public string? Like { get; set; }
    public ICollection<long>? PolicyIds { get; set; }
    public ICollection<long>? MdaServerIds { get; set; } 
    public ICollection<long>? DomainIds { get; set; }
    public ICollection<long>? MailDirIds { get; set; }
    public ICollection<long>? Ids { get; set; }
    public long? Offset { get; set; }
    public int? Count { get; set; }
}
