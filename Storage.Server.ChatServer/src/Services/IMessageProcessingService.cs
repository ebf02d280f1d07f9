/*
 * Turns raw received bytes into a ProcessingResponse; the container is null for sockets that are
 * not yet registered.
 */
namespace Storage.Server.ChatServer.Services;

public interface IMessageProcessingService
{
    public ProcessingResponse Process(byte[] bytes, TcpChatClientContainer? from);
}
