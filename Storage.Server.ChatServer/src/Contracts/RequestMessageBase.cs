/*
 * Base for request contracts; it supplies the request Id they all share.
 */
namespace Storage.Server.ChatServer.Contracts;

public abstract class RequestMessageBase
{
    public string Id { get; set; }
}
