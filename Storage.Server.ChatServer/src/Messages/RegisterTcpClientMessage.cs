/*
 * Pairs a client id with its token for TCP client registration.
 */
namespace Storage.Server.ChatServer.Messages;

public sealed class RegisterTcpClientMessage
{
    public string Id { get; set; }
    public string Token { get; set; }
}
