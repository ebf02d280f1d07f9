/*
 * Triggers a refresh of the email time-sent service on each execution; it holds no state of its
 * own.
 */
#nullable enable
using Bsa.Msa.Common.Services.Commands;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Commands;

public sealed class ExecuteEmailTimeSentServiceCommand: ICommand
{
    private readonly IEmailTimeSentService _emailTimeSentService;

    public ExecuteEmailTimeSentServiceCommand(IEmailTimeSentService emailTimeSentService)
    {
        _emailTimeSentService = emailTimeSentService;
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        _emailTimeSentService.Refresh();
    }
}
