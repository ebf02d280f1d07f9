/*
 * Reply of the existence check, where a missing reply counts as false.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class ResponseExists
{
    public bool IsExists { get; set; }
}
