namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// User information
/// </summary>
public sealed class UserShortDocumentNotification
{
    /// <summary>
    /// Uid
    /// </summary>
    public string Uid { get; set; }

    /// <summary>
    /// UserId
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// User name
    /// </summary>
    public string? Name { get; set; }
}
