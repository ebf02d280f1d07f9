/*
 * Keeps one WsChatClientContainer per key and sends new connections and outgoing data to it.
 * Register checks the token through the auth token service, loads the user and wraps the socket.
 * CreateAndRegister then files the connection under the user's id, or under the container's Uid
 * when there is no user, so all connections of one user share one container. Send broadcasts to
 * the container for a key and logs failures instead of throwing them. Stop and Dispose both stop
 * every container.
 */
using System.Globalization;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Services;
using Storage.Server.Dal.Auth;
using System.Collections.Concurrent;

namespace Storage.Server.ChatServer.Web;

/// <inheritdoc />
public sealed class WsClientRegistry : IWsClientRegistry, IDisposable
{
    private readonly ConcurrentDictionary<string, WsChatClientContainer> _clientsList = new();
    private readonly IAuthTokenService _authTokenService;
    private readonly IUserRepository _userRepository;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>
    ///     Create register
    /// </summary>
    /// <param name="authTokenService"></param>
    /// <param name="userRepository"></param>
    /// <param name="localFactory"></param>
    public WsClientRegistry(IAuthTokenService authTokenService, IUserRepository userRepository, ILoggerFactory localFactory)
    {
        _authTokenService = authTokenService;
        _userRepository = userRepository;
        _loggerFactory = localFactory;
        _logger = _loggerFactory.CreateLogger<WsClientRegistry>();
    }

    /// <inheritdoc />
    public WebSocketContainer? Register(WebSocket client, string token, IWsMessageProcessingService messageProcessingService)
    {
        var webSocketClient = CreateContainer(token, client, messageProcessingService);

        // An invalid token gives null, and the socket is not registered.
        if (webSocketClient == null) return null;

        CreateAndRegister(client, webSocketClient, messageProcessingService);
        return webSocketClient;
    }

    public WebSocketContainer? CreateAndRegister(WebSocket client, WebSocketContainer webSocketClient, IWsMessageProcessingService messageProcessingService)
    {
        ArgumentNullException.ThrowIfNull(webSocketClient);
        var obj = webSocketClient.User;
        var key = webSocketClient.Uid;
        // Formatting with the invariant culture keeps the key text the same whatever culture the
        // server runs under.
        if (obj != null)
            key = obj.Id.ToString(CultureInfo.InvariantCulture);

        // Under contention GetOrAdd may run the factory more than once, but only one container is
        // stored and returned, so every connection for a key ends up in the same container.
        var list = _clientsList.GetOrAdd(key,
            _ => new WsChatClientContainer(obj, messageProcessingService, _loggerFactory.CreateLogger<WsChatClientContainer>()));

        list.Add(webSocketClient);
        return webSocketClient;
    }

    /// <inheritdoc />
    public WebSocketContainer? CreateContainer(string token, WebSocket client, IWsMessageProcessingService messageProcessingService)
    {
        var tokenInfo = _authTokenService.GetValidToken(token);
        if (tokenInfo == null)
            return null;

        var user = _userRepository.Get(tokenInfo.UserId);
        // Connections made from a token get no device uid, so each one gets a new GUID, and a
        // limit of 24 calls per second.
        return new WebSocketContainer(client, user, null, 24);
    }

    /// <inheritdoc />
    public WebSocketContainer CreateContainer(string key)
    {
        return null;
    }

    /// <inheritdoc />
    public void Send(string key, byte[] bytes)
    {
        try
        {
            // An unknown key is ignored; Broadcast queues the bytes and sends them to every
            // connection of that key.
            if (_clientsList.TryGetValue(key, out var client))
                client.Broadcast(bytes);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        foreach (var (_, value) in _clientsList) value.Stop();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (WsChatClientContainer chatClient in _clientsList.Values) chatClient.Stop();
    }
}
