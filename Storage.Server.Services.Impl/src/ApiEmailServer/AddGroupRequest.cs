/*
 * Request body naming a group address and the addresses to add or remove.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class AddGroupRequest
{
    public ICollection<string>? Emails { get; set; }
    public string? GroupEmail { get; set; }
}
