/*
 * Keeps one live connection per user, keyed by the user's Jid. Add checks the token through the
 * auth token service, loads the user and wraps the socket in a container, whose read thread starts
 * on construction. Any earlier entry for the same Jid is replaced, and its socket is stopped and
 * closed if it is still connected. Get and Send look up by that key, while Start, Stop and Dispose
 * walk every entry. The dictionary has no lock of its own; TcpChatServer calls Add under its
 * registration lock.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Storage.Server.Contracts.Services;
using Storage.Server.Dal.Auth;

namespace Storage.Server.ChatServer.Services;

public sealed class TcpClientRegistry : ITcpClientRegistry
{
    private readonly IAuthTokenService _authTokenService;
    private readonly IUserRepository _userRepository;
    private readonly Dictionary<string, TcpChatClientContainer> _clientsList = new Dictionary<string, TcpChatClientContainer>();
        
    public TcpClientRegistry(IAuthTokenService authTokenService, IUserRepository userRepository)
    {
        _authTokenService = authTokenService;
        _userRepository = userRepository;
    }
        
    public TcpChatClientContainer? Add(TcpClient client, string token, IMessageProcessingService messageProcessingService)
    {
        var accessToken = _authTokenService.GetValidToken(token);
        // An invalid or unknown token registers nothing; the caller sees null and sends its own
        // rejection.
        if (accessToken == null)
        {
            return null;
        }
        var user = _userRepository.Get(accessToken.UserId);
        // The new container's read thread is already running here, before any older entry for this
        // user is removed.
        var container = new TcpChatClientContainer(client, user, messageProcessingService);
        // Example: a user who logs in a second time finds the first entry here. A connected socket
        // is stopped and closed, and the entry is removed so that Dictionary.Add below does not
        // throw on a duplicate key.
        if (_clientsList.ContainsKey(user.Jid))
        {
            var clientContainer = _clientsList[user.Jid];
            if (clientContainer.Client.Connected)
            {
                clientContainer.Stop();
                clientContainer.Client.Close();
            }
            _clientsList.Remove(user.Jid);
        }
        _clientsList.Add(user.Jid, container);
        return container;
    }
    public TcpChatClientContainer? Get(string key)
    {
        if (_clientsList.ContainsKey(key))
        {
            return _clientsList[key];
        }

        return null;
    }

    public void Send(string key, byte[] bytes)
    {
        if (_clientsList.ContainsKey(key))
        {
            _clientsList[key].Broadcast(bytes);
        }
    }

    public void Start()
    {
        foreach (var kv in _clientsList)
        {
            kv.Value.Start();
        }
    }

    public void Stop()
    {
        foreach (var kv in _clientsList)
        {
            kv.Value.Stop();
        }
    }

    /// <summary>
    /// Only the sockets are disposed; the entries stay in the dictionary.
    /// </summary>
    public void Dispose()
    {
        foreach (var kv in _clientsList.Values)
        {
            kv.Client?.Dispose();
        }
    }
}
