/*
 * Publishes an empty ExportDataFromCsMessage on the single RabbitMQ bus on every execution, so the
 * export itself happens wherever that message is consumed.
 */
#nullable enable
using System;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Processing.Commands;

public class ExportDataFromCsCommand : ICommand, IDisposable
{
    private readonly ISettings _settings;
    private readonly IBusManager _busManager;

    public ExportDataFromCsCommand(ISingleRmqBus bus)
    {
        _busManager = bus;
    }

    public void Execute()
    {
        _busManager.Publish(new ExportDataFromCsMessage());
    }

    public void Dispose()
    {
    }
}
