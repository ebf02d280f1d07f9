/*
 * Holds a single settable auth token string for an email API authentication response.
 */
namespace Storage.Server.Services.Impl.Emails;

public sealed class ApiEmailAuthResponse
{
    public string AuthToken { get; set; }
}
