using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.UserActions.Entities;
using SyslogNet.Client;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class SiemExportService
{
    /// <summary>
    /// Sends the customer's user actions newer than the last exported one to its SIEM over syslog,
    /// oldest first, in the customer's format (CEF or LEEF), then records how far the export got and
    /// puts the schedule back to Enabled. Nothing is sent while the customer's export is off.
    /// </summary>
    public void Export(ExportUserActionsMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var schedule = _userActionRepository.GetSchedule(request.CustomerId);
        var lastActionDate = request.LastActionDate;
        try
        {
            var settings = _customerSettingsService.Get(request.CustomerId)?.ExportUserActionsSettings;
            if (settings is not { IsEnabled: true } || string.IsNullOrWhiteSpace(settings.Host) || settings.Port <= 0)
            {
                _logger.LogInformation("User actions export of customer {CustomerId} is off or has no SIEM address",
                    request.CustomerId);
                return;
            }

            // The actions are read up to a fixed moment, page by page, so actions written meanwhile
            // wait for the next run.
            var till = DateTime.UtcNow;
            var actions = new List<UserActionData>();
            for (var offset = 0; ; offset += BatchSize)
            {
                var batch = _userActionRepository.GetList(new UserActionRequest
                {
                    CustomerIds = [request.CustomerId],
                    StartDate = request.LastActionDate,
                    EndDate = till,
                    Offset = offset,
                    Size = BatchSize,
                    SortMode = SortMode.Desc
                });
                // The start is inclusive: the action exported last time is left out.
                actions.AddRange(batch.Where(x => request.LastActionDate == null || x.Date > request.LastActionDate.Value));
                if (batch.Count < BatchSize)
                {
                    break;
                }
            }

            if (actions.Count == 0)
            {
                return;
            }

            using var sender = SyslogSenderFactory.Create(settings.Host, settings.Port, settings.Transport);
            foreach (var action in actions.OrderBy(x => x.Date).ThenBy(x => x.Id))
            {
                GetActionContext(action, out var context);
                var text = SiemEventFormatter.Format(settings.Format, action, context, request.CustomerId, Version);
                var date = new DateTimeOffset(DateTime.SpecifyKind(action.Date, DateTimeKind.Utc));
                sender.Send(new SyslogMessage(date, SyslogFacility, GetSeverity(action.Level), HostName, SyslogAppName, text),
                    SyslogSerializer);
                lastActionDate = action.Date;
            }

            _logger.LogInformation("Exported {Count} user actions of customer {CustomerId} to {Host}:{Port}",
                actions.Count, request.CustomerId, settings.Host, settings.Port);
        }
        finally
        {
            // What was sent stays recorded even when a later send fails, so the next run goes on from there.
            if (schedule != null)
            {
                schedule.LastActionDate = lastActionDate;
                schedule.Status = ActionExportStatus.Enabled;
                _userActionRepository.UpdateSchedule(schedule);
            }
        }
    }

    /// <summary>
    /// The request context stored in the action's JSON, if it has one.
    /// </summary>
    private void GetActionContext(UserActionData action, out Storage.Server.Contracts.Models.ApiContext? context)
    {
        context = null;
        if (!string.IsNullOrWhiteSpace(action.Json) && TryParseJson(action, out var json))
        {
            context = json?.Context;
        }
    }
}
