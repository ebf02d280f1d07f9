// Runs the e-mail task executor (004's EmailTasksService: inbox fetch, folder sync, sending, folder clean-up) for the
// life of the program. Its interface asks for StartAsync before any request, and no installer starts it; this host
// does it the way 002's UserActionServiceHost starts the user-action writer.

using Storage.Server.Services.Emails;

namespace Storage.Server.Host;

/// <summary>Starts and stops <see cref="IEmailTasksService"/> with the host.</summary>
public sealed class EmailTasksServiceHost : IHostedService
{
    private readonly IEmailTasksService _service;

    public EmailTasksServiceHost(IEmailTasksService service)
    {
        _service = service;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _service.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => _service.StopAsync(cancellationToken);
}
