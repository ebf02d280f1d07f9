/*
 * Queues a user activity calculation for each active customer. It purges the configured queue and
 * loads all customers. It then publishes one UserActivityCalculateMessage per customer with Active
 * status, dated with the current UTC day.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Commands;

/// <summary>
/// Расчет метрик посещенности пользователя
/// </summary>
public sealed class UserActivityCalculateCommand : ICommand
{
    #region Fields

    private readonly ISettings _settings;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ICustomersService _customersService;
    private readonly ILogger _logger;
    private readonly string _queue;

    #endregion

    public UserActivityCalculateCommand(ISettings settings, ISingleRmqBus singleRmqBus,
        ICustomersService customersService, ILogger<UserActivityCalculateCommand> logger)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        _settings = settings;
        _singleRmqBus = singleRmqBus;
        _customersService = customersService;
        _logger = logger;
        // The queue name comes from the purge attribute and defaults to Calculate.UserActivity.
        _queue = MessageHandlerSettingsHelper.GetAttStrValue(settings, "purge", "Calculate.UserActivity");
    }

    #region ICommand metods

    public void Execute()
    {
        // Purging first drops messages still waiting in that queue before this run publishes its
        // own.
        _singleRmqBus.Purge(_queue);
        var customers = _customersService.GetAll();

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Customer counts {AllCount}", customers.Count);
        }

        foreach (Customer customer in customers)
        {
            if (customer.Status == CustomerStatus.Active)
            {
                // DateTime.UtcNow.Date drops the time part, so at 23:59 UTC the message carries
                // that day at 00:00. The date is read per message, so a run crossing midnight can
                // mix two dates.
                _singleRmqBus.Publish(new UserActivityCalculateMessage()
                {
                    CustomerId = customer.Id, 
                    Date = DateTime.UtcNow.Date
                });
            }
        }
    }

    public void Dispose()
    {
    }

    #endregion
}
