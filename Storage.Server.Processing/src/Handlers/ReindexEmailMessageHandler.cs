/*
 * Queues reindexing of stored e-mail messages, optionally after dropping and recreating the search
 * index. Messages are read in batches of 100, walking by id from LastMessageId, or from
 * long.MaxValue when none is given. Each batch goes out as one IndexingEmailMessage, tagged with
 * the request's Source or with a default that names this handler and the current id.
 */
using System;
using System.Linq;
using System.Threading;

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Impl.Contacts;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// Класс обработки сообщений на переиндексацию писем.
/// </summary>
public sealed class ReindexEmailMessageHandler : IMessageHandler<ReindexEmailMessage>
{
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ILogger _logger;
    private readonly ISearchEmailService _searchEmailService;
    private readonly IBusManager _busManager;

    /// <summary>
    /// Конструктор класса.
    /// </summary>
    /// <param name="emailMessageRepository">Репозиторий данных сообщений почты</param>
    /// <param name="factory">Фабрика логгеров</param>
    public ReindexEmailMessageHandler(
        IEmailMessageRepository emailMessageRepository,
        ILoggerFactory factory, ISearchEmailService searchEmailService, ISingleRmqBus bus)
    {
        _emailMessageRepository = emailMessageRepository;
        _logger = factory.CreateLogger<ReindexEmailMessageHandler>();
        _searchEmailService = searchEmailService;
        _busManager = bus;
    }

    /// <inheritdoc />
    public void Handle(ReindexEmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _logger.LogInformation("Start reindex email");
        if (message.DropOld)
        {
            _searchEmailService.DropAndCreate();

            //Делаем задержку, для того чтобы в партиции все нормально установилось
            Thread.Sleep(5000);
        }

        var lastId = message.LastMessageId ?? long.MaxValue;
        var messages = _emailMessageRepository.GetAll(lastId, 100);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Send reindex email: lastId={LastId};Count:{MessagesCount}", lastId, messages.Count);
        }

        // An empty first batch returns here, so End reindex email is not logged in that case.
        if (!messages.FastAny())
        {
            return;
        }

        while (messages.FastAny())
        {
            // The default Source is built on each pass from the current lastId, so each later
            // batch carries the id it was read from.
            _busManager.Publish(new IndexingEmailMessage
            {
                Items = messages,
                Source = message.Source ?? $"ReindexEmailMessageHandler {lastId}"
            });
            // A batch shorter than 100 is taken as the last one and ends the loop without another
            // query.
            if (messages.Count != 100)
            {
                break;
            }

            // The next read starts from the smallest id in the batch: a batch with ids 900 down to
            // 801 makes lastId 801.
            lastId = messages.Min(x => x.Id);
            messages = _emailMessageRepository.GetAll(lastId, 100);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Send reindex email: lastId={LastId};Count:{MessagesCount}", lastId, messages.Count);
            }
        }

        _logger.LogInformation("End reindex email");
    }
}
