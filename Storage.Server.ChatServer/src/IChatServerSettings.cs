/*
 * Settings contract that exposes the TCP port used by the chat server.
 */
namespace Storage.Server.ChatServer;

public interface IChatServerSettings
{
    public int Port { get; }
}
