namespace Storage.Server.ChatServer.Web;

/// <summary>
/// StopHandler delegate
/// </summary>
public delegate void StopHandler(WebSocketContainer item);
