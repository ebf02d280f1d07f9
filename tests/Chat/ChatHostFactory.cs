/*
 * Starts the program under test with its TCP chat server moved to a loopback port found free at
 * construction, and adds database rows that tests sign in with. The constructor picks the port,
 * ConfigureWebHost hands it to the host as ChatServer:Port when the host is built, and CreateUser
 * writes a contact, a user linked to it and an active access token over one connection.
 */
using System.Net;
using System.Net.Sockets;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;

namespace Storage.Server.Tests.Chat;

/// <summary>The program as it starts, with the TCP chat server on a port picked free here, so that tests can reach it.</summary>
public sealed class ChatHostFactory : WebApplicationFactory<Program>
{
    public ChatHostFactory()
    {
        // Port 0 lets the operating system choose a free port; the listener is stopped so the
        // program can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ChatPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
    }

    public int ChatPort { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ChatServer:Port"] = ChatPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }));

    /// <summary>A user with a contact (its Jid) and a valid token of public."AccessTokens".</summary>
    public static (long Id, string Jid, string Token) CreateUser()
    {
        // The first eight characters of the token keep the name and Jid unique for each call, e.g.
        // "chat-3f2a9c1e@localhost".
        var token = Guid.NewGuid().ToString();
        var jid = "chat-" + token[..8] + "@localhost";
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        // The contact comes first because the user row stores its Id as ContactId.
        var contactId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Contacts"" (""FullName"", ""Jid"") VALUES (:name, :jid) RETURNING ""Id""",
            new { name = "chat-" + token[..8], jid });
        var userId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""Users"" (""CustomerId"", ""Uid"", ""Status"", ""Name"", ""Login"", ""Type"", ""ContactId"")
              VALUES (1, :uid, :status, :name, :name, 0, :contactId) RETURNING ""Id""",
            new { uid = Guid.NewGuid(), status = (int)UserStatus.Active, name = "chat-" + token[..8], contactId });
        // The token expires an hour after now (UTC), long enough for a test's sign-in.
        connection.Execute(
            @"INSERT INTO public.""AccessTokens"" (""UserId"", ""Token"", ""Status"", ""ApplicationId"", ""ExpiredAt"", ""Source"")
              VALUES (:userId, :token, :status, 1, :expiredAt, 0)",
            new { userId, token, status = (int)AccessTokenStatus.Active, expiredAt = DateTime.UtcNow.AddHours(1) });
        return (userId, jid, token);
    }
}
