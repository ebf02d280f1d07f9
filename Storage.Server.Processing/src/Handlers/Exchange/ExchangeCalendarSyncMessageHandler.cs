/*
 * Runs the Exchange calendar sync for all customers when an ExchangeCalendarSyncMessage arrives.
 * It waits synchronously on the async service call and logs start, finish, cancellation or failure
 * with the message's correlation id.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages.Exchange;
using Storage.Server.Services.Events;

namespace Storage.Server.Processing.Handlers.Exchange
{
    public sealed class ExchangeCalendarSyncMessageHandler : IMessageHandler<ExchangeCalendarSyncMessage>
    {
        private readonly IExchangeCalendarSyncService _service;
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="service">Service for publish message </param>
        /// <param name="loggerFactory">Factory for create logger</param>
        public ExchangeCalendarSyncMessageHandler(
            IExchangeCalendarSyncService service,
            ILoggerFactory loggerFactory)
        {
            _service = service;

            _logger = loggerFactory.CreateLogger<ExchangeCalendarSyncMessageHandler>();
        }

        /// <inheritdoc/>
        public void Handle(ExchangeCalendarSyncMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            try
            {
                _logger.LogInformation("Exchange sync (all customers) started. CorrelationId={CorrelationId}", message?.CorrelationId);
                // The handler thread blocks until the whole sync finishes; CancellationToken.None
                // means no cancellation is requested from this side.
                _service.SyncAsync(CancellationToken.None).GetAwaiter().GetResult();
                _logger.LogInformation("Exchange sync (all customers) finished. CorrelationId={CorrelationId}", message?.CorrelationId);
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised inside the service is logged as a warning and not rethrown.
                _logger.LogWarning("Exchange sync (all customers) canceled. CorrelationId={CorrelationId}", message?.CorrelationId);
            }
            catch (Exception e)
            {
                // Any other failure is logged and swallowed, so Handle returns normally and the
                // caller is not told the sync failed.
                _logger.LogError(e, "Exchange sync (all customers) failed: {Message}. CorrelationId={CorrelationId}", e.Message, message?.CorrelationId);
            }
        }
    }
}
