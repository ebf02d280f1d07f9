/*
 * Finds directories whose Size is null and queues one RecalcDirectorySizeMessage per directory id.
 * The repository is asked for up to 1000 ids at a time, starting from a position that moves
 * forward with each batch, and the loop stops at the first call that returns no ids.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Commands;

/// <summary>
/// Пересчет размеро директорий
/// </summary>
public sealed class RecalcDirectorySizeCommand : ICommand
{
    #region Injects

    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IBusManager _bus;
    private ILogger _logger;

    #endregion

    #region Constructors

    public RecalcDirectorySizeCommand(IDocumentDirectoryRepository documentDirectoryRepository,
        ISingleRmqBus bus, ILoggerFactory loggerFactory)
    {
        _bus = bus;
        _documentDirectoryRepository = documentDirectoryRepository;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    #endregion

    public void Execute()
    {
        var startPos = 0L;
        List<long> res;
        do
        {

            res = _documentDirectoryRepository.GetAllNullSize(1000, startPos);
            if (res.FastAny())
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("{IdsCount} directories with null Size. Send to recalculate", res.Count);
                }
                foreach (var n in res)
                    _bus.Publish(new RecalcDirectorySizeMessage
                    {
                        DirectoryId = n
                    });
            }

            // startPos begins at 0 and takes the last id of each batch, so the next call starts
            // from that id rather than from 0. An empty first call ends the loop with nothing
            // published.
            if (res.FastAny()) startPos = res[^1];
        } while (res.FastAny());
    }

    public void Dispose()
    {
    }
}
