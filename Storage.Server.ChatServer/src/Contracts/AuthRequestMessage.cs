/*
 * Carries the token of an authentication request, plus the inherited request id.
 */
namespace Storage.Server.ChatServer.Contracts;

public sealed class AuthRequestMessage : RequestMessageBase
{
    public string Token { get; set; }
}
