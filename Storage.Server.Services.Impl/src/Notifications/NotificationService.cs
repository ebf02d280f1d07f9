using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Messages;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// Scheduled e-mail notifications of events: stores them and, when they fall due, hands them to the
/// bus for sending (SendEmailEventNotificationMessageHandler reports each status back).
/// </summary>
public sealed class NotificationService : INotificationService
{
    private readonly IEventNotificationRepository _eventNotificationRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;

    public NotificationService(IEventNotificationRepository eventNotificationRepository, ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory)
    {
        _eventNotificationRepository = eventNotificationRepository;
        _singleRmqBus = singleRmqBus;
        _logger = loggerFactory.CreateLogger<NotificationService>();
    }

    public void AddEventNotifications(List<EventNotification> events)
    {
        if (!events.FastAny())
        {
            return;
        }

        _eventNotificationRepository.Save(events);
    }

    public void UpdateEventStatus(long id, EventNotificationStatus status)
    {
        _eventNotificationRepository.UpdateStatus(id, status);
    }

    public void SendEventNotifications()
    {
        var due = _eventNotificationRepository.GetNotifications(EventNotificationStatus.Waiting);
        if (!due.FastAny())
        {
            return;
        }

        // Marked before publishing so the next run does not pick them up again.
        _eventNotificationRepository.UpdateStatuses(due.Select(x => x.Id).ToList(), EventNotificationStatus.Processing);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Sending {Count} event notifications", due.Count);
        }

        _singleRmqBus.Publish(new SendEventNotificationMessage { Events = due });
    }
}
