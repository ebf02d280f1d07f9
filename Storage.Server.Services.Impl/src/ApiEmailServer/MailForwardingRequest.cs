/*
 * Filter posted to the forwarding list endpoint. Every field is nullable, and Offset and Count
 * select a page.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class MailForwardingRequest
{
        public string? Like { get; set; }
        public List<long>? GroupIds { get; set; }
        public List<long>? Ids { get; set; }
        public long? Offset { get; set; }
        public int? Count { get; set; }
        public string? Source { get; set; }
        public string? Destination { get; set; }
}
