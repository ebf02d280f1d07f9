/*
 * Starts LDAP user imports. It first purges two import queues, then publishes a
 * GetUserByLdapMessage for each customer whose settings have LDAP enabled. Each message carries
 * the LDAP settings, the customer and the last sync date from the schedule repository. A failed
 * purge is logged and the run continues; any later exception is logged and ends the run.
 */
#nullable enable
using System;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Msa.RabbitMq.Core.Message;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Import;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Processing.Commands;

public sealed class LdapImportUsersCommand : ICommand
{
    private readonly IBusManager _busManager;
    private readonly ILogger _logger;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;

    public LdapImportUsersCommand(ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory
        , ICustomerSettingsService customerSettingsService, ILdapSyncScheduleRepository ldapSyncScheduleRepository)
    {
        _busManager = singleRmqBus;
        _logger = loggerFactory.CreateLogger<LdapImportUsersCommand>();
        _customerSettingsService = customerSettingsService;
        _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
    }

    public void Execute()
    {
        try
        {
            // The purge runs before anything is published, so messages still queued from earlier
            // runs are dropped rather than processed along with the new ones.
            Purge();
            var list = _customerSettingsService.GetAll().ToList();
            // A customer is kept only when Settings and Ldap are both non-null and Enabled is
            // true.
            var ldapList = list.Where(x => x.Settings?.Ldap != null && x.Settings.Ldap?.Enabled == true).ToList();
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("All: {AllCount} Ldap count:{ListCount}", list.Count, ldapList.Count);
            }
            foreach (var item in ldapList)
            {
                // When a customer has no schedule, ChangeDate is null.
                var schedule = _ldapSyncScheduleRepository.Get(item.Customer.Id);
                
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Ldap send message CustomerId: {LdapServer} Ldap count:{ListCount}", item.Settings.Ldap?.Server, ldapList.Count);
                }
                if (item.Settings.Ldap != null)
                {
                    var message = new GetUserByLdapMessage
                    {
                        Settings = item.Settings.Ldap,
                        Customer = item.Customer,
                        ChangeDate = schedule?.LastDate,
                    };
                    _busManager.Publish(message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Send to import users error, {ExMessage}", ex.Message);
        }
    }

    /// <summary>
    /// The purge has its own try/catch, so a failure here still lets Execute go on to publish.
    /// </summary>
    private void Purge()
    {
        try
        {
            _busManager.Purge("Import.LDAP.Get");
            _busManager.Purge("Import.LDAP.GetSaveUser");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{EMessage}", ex.Message);
        }
    }

    public void Dispose()
    {
    }
}
