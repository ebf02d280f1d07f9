/*
 * Carries a user id and a Password string, both with public setters.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class UpdateEmailLdapPasswordMessage
{
    public long UserId { get; set; }

    public string Password { get; set; }
}
