/*
 * An obsolete command that stores a user repository and the single RabbitMQ bus, the latter as a
 * bus manager, from its constructor. Both Execute and Dispose have empty bodies.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Storage.Server.Dal.Auth;

namespace Storage.Server.Processing.Commands;

[Obsolete("Old")]
public class CalculateUserSpaceCommand : ICommand
{
    private readonly IUserRepository _userRepository;
    private readonly IBusManager _busManager;

    public CalculateUserSpaceCommand(IUserRepository userRepository, ISingleRmqBus bus)
    {
        _userRepository = userRepository;
        _busManager = bus;
    }

    public void Execute()
    {
    }

    public void Dispose()
    {
    }
}
