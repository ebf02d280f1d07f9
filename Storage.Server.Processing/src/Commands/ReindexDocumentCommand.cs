/*
 * Queues search indexing for documents whose ids fall in a configured range. Ids from _from up to,
 * but not including, _to are collected into one list. Each full batch goes to Send, which loads
 * short document info, publishes an IndexingDocumentMessage for each document with Size above 2,
 * and clears the list for reuse. A last Send after the loop flushes the remainder.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Commands;

public sealed class ReindexDocumentCommand : ICommand
{
    private const int BATCH_SIZE = 100;

    #region Injects

    private readonly IBusManager _busManager;
    private readonly IDocumentRepository _documentRepository;
    private readonly ILogger _logger;
    private readonly int _from;
    private readonly int _to;
    private readonly int _last;

    #endregion

    #region Constructors

    public ReindexDocumentCommand(ISettings settings, IBusManager busManager, IDocumentRepository documentRepository,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        _busManager = busManager;
        _last = 0; 
        _documentRepository = documentRepository;
        // With the defaults the ids are 1 through 9999, because _to is exclusive.
        _from = MessageHandlerSettingsHelper.GetAttIntValue(settings, "from", 1);
        _to = MessageHandlerSettingsHelper.GetAttIntValue(settings, "to", 10000);
        _logger = loggerFactory.CreateLogger<ReindexDocumentCommand>();
    }

    #endregion

    #region ICommand metods

    public void Dispose()
    {
    }

    public void Execute()
    {
        var list = new List<long>(BATCH_SIZE);
        for (var i = _from; i < _to; i++)
        {
            // Ids at or below _last are skipped. With _last fixed at 0, every positive id in the
            // range is taken.
            if (_last < i)
                list.Add(i);

            // A batch goes out once the list holds BATCH_SIZE + 1 ids, that is 101.
            if (list.Count > BATCH_SIZE)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Send {ListCount}", list.Count);
                }

                Send(list);
            }
        }

        Send(list);
    }

    private void Send(List<long> list)
    {
        if (!list.FastAny()) return;

        var docs = _documentRepository.GetShort(list);
        foreach (DocumentInfo doc in docs)
        {
            if (doc.Size > 2)
            {
                _busManager.Publish(new IndexingDocumentMessage
                {
                    DocumentId = doc.Id
                });
            }
        }

        // Clearing the list here lets Execute reuse it for the next batch.
        list.Clear();
    }

    #endregion
}
