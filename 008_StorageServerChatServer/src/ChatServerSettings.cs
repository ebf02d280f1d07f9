using Storage.Server.Common;

namespace Storage.Server.ChatServer;

/// <summary>
/// Settings for the chat listener; the port is fixed at construction.
/// </summary>
public sealed class ChatServerSettings : IChatServerSettings
{
    public ChatServerSettings()
    {
        Port = 5223;
    }

    public int Port { get; }
}
