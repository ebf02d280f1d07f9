/*
 * Deletes the bus queues named in the comma-separated "queuesToDelete" setting and tries every
 * name even when earlier ones fail. Failures are collected and rethrown together once the loop
 * ends.
 */
using System;
using System.Collections.Generic;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;

namespace Storage.Server.Processing.Commands;

public sealed class DeleteOldQueryCommand : ICommand
{
    private readonly ISettings _settings;
    private readonly ISingleRmqBus _singleRmqBus;
    private const string QueueToDeleteParamName = "queuesToDelete";
    private readonly ILogger _logger;

    public DeleteOldQueryCommand(ISettings settings, ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<DeleteOldQueryCommand>();
        _settings = settings;
        _singleRmqBus = singleRmqBus;
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        _logger.LogInformation("Start deleting old queues command");

        // The setting is read on each Execute, not in the constructor; if it is missing, the
        // command throws before deleting anything.
        var queueToDelete = MessageHandlerSettingsHelper.GetAttStrValue(_settings, QueueToDeleteParamName, null)
                            ?? throw new ArgumentNullException(QueueToDeleteParamName);

        var failures = new List<Exception>();
        // Entries are trimmed and empty ones dropped, so " a, ,b " yields "a" and "b".
        foreach (var endpoint in queueToDelete.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            try 
            {
                _singleRmqBus.Delete(endpoint);
                _logger.LogInformation("Queue endpoint: \"{Endpoint}\" was deleted", endpoint);
            }
            catch (Exception e)
            {
                failures.Add(e);
                _logger.LogError(e, "Failed to delete queue endpoint \"{Endpoint}\"", endpoint);
            }
        }

        if (failures.Count > 0)
        {
            // Thrown only after every name has been tried; the end log line is written only when
            // every deletion succeeded.
            throw new AggregateException("One or more queue deletions failed.", failures);
        }

        _logger.LogInformation("End deleting old queues command");
    }
}
