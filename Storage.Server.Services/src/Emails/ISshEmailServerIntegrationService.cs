namespace Storage.Server.Services.Emails;

/// <summary>
/// Mail server integration through console commands over SSH; the default for servers without
/// stored integration settings.
/// </summary>
public interface ISshEmailServerIntegrationService : IEmailServerIntegrationService
{
}
