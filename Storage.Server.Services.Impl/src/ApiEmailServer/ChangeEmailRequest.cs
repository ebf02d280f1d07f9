/*
 * Carries an address and its replacement, and the API echoes this shape back.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class ChangeEmailRequest
{
    public string Email { get; set; }
    public string NewEmail { get; set; }
}
