/*
 * Payload of a bind message; it holds only the client's token.
 */
namespace Storage.Server.ChatServer.Services.Entities;

public sealed class BindChatMessage
{
    public string ClientToken { get; set; }
}
