namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Auth Message
/// </summary>
public sealed class AuthChatMessage
{
    /// <summary>
    /// Client Token
    /// </summary>
    public string? ClientToken { get; set; }
}
