/*
 * Mail account record sent by Save and returned by the user lookups. MdaServerFallbackId and
 * UserId may be absent, and Password travels in the body.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class MailUser
{
    public int Id { get; set; }
    public string Email { get; set; }
    public long DomainId { get; set; }
    
    public long MdaServerId { get; set; }

    public long MailDirId { get; set; }
    public long? MdaServerFallbackId { get; set; }
    public long? UserId { get; set; }
    public string Password { get; set; }
    public bool DisableSmtp { get; set; }
    public bool DisableImap { get; set; }
}
