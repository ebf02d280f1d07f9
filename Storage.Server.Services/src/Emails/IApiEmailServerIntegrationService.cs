namespace Storage.Server.Services.Emails;

/// <summary>
/// Mail server integration through the mail server's admin HTTP API; chosen by
/// EmailServerIntegrationService for servers whose settings name the Api integration.
/// </summary>
public interface IApiEmailServerIntegrationService : IEmailServerIntegrationService
{
}
