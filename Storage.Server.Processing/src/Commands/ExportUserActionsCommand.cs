/*
 * Turns each stored user-action export schedule into a bus message. Each schedule is marked
 * Execute, its customer id and last action date are published, and then it is saved.
 */
#nullable enable
using System;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Processing.Commands;

public class ExportUserActionsCommand: ICommand, IDisposable
{
    private readonly IUserActionRepository _userActionRepository;
    private readonly IBusManager _bus;
    
    public ExportUserActionsCommand(IUserActionRepository userActionRepository, ISingleRmqBus bus)
    {
        _userActionRepository = userActionRepository;
        _bus = bus;
    }
    
    public void Execute()
    {
        var schedules = _userActionRepository.GetSchedule();
        foreach (var s in schedules)
        {
            // The status changes only in memory here. It reaches the repository at UpdateSchedule
            // after the publish, so if Publish throws, the stored schedule stays as it was and the
            // loop stops.
            s.Status = ActionExportStatus.Execute;
            
            var message = new ExportUserActionsMessage
            {
                CustomerId = s.CustomerId,
                LastActionDate = s.LastActionDate
            };
            _bus.Publish(message);

            _userActionRepository.UpdateSchedule(s);
        }
    }

    public void Dispose()
    {
    }
}
