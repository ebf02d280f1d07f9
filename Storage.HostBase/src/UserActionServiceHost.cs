/*
 * Wraps IUserActionService as an IHostedService so the generic host starts and stops it with the
 * application, passing each call and its cancellation token straight through.
 */
using Microsoft.Extensions.Hosting;
using Storage.Server.Services.UserActions;

using System.Threading;
using System.Threading.Tasks;

namespace Storage.HostBase;

public sealed class UserActionServiceHost : IHostedService
{
	private readonly IUserActionService _service;

	public UserActionServiceHost(IUserActionService service)
	{
		_service = service;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		return _service.StartAsync(cancellationToken);
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return _service.StopAsync(cancellationToken);
	}
}
