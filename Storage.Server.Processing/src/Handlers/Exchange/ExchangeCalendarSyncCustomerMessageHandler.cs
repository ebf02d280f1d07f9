/*
 * Runs an Exchange calendar sync for one customer when a queue message arrives, passing the
 * message's customer id to the injected sync service and blocking until it finishes. Start,
 * finish, cancellation and failure are each logged with the message's correlation id. Cancellation
 * and every other exception are caught and not rethrown.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages.Exchange;
using Storage.Server.Services.Events;

namespace Storage.Server.Processing.Handlers.Exchange
{
    /// <summary>
    /// Process calendar sync by customer
    /// </summary>
    public sealed class ExchangeCalendarSyncCustomerMessageHandler : IMessageHandler<ExchangeCalendarSyncCustomerMessage>
    {
        private readonly IExchangeCalendarSyncService _service;
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="service">Service for publish message </param>
        /// <param name="loggerFactory">Factory for create logger</param>
        public ExchangeCalendarSyncCustomerMessageHandler(
            IExchangeCalendarSyncService service,
            ILoggerFactory loggerFactory)
        {
            _service = service;

            _logger = loggerFactory.CreateLogger<ExchangeCalendarSyncCustomerMessageHandler>();
        }

        /// <inheritdoc/>
        public void Handle(ExchangeCalendarSyncCustomerMessage message)
        {
            // A null message throws here, before the try, so unlike sync failures it reaches the
            // caller.
            ArgumentNullException.ThrowIfNull(message);

            try
            {
                _logger.LogInformation("Exchange sync (customer {CustomerId}) started. CorrelationId={CorrelationId}", message.CustomerId, message.CorrelationId);
                // Blocks on the async sync because Handle is synchronous, so the consumer thread
                // stays busy until the customer's sync ends.
                _service.SyncCustomerAsync(message.CustomerId, CancellationToken.None).GetAwaiter().GetResult();
                _logger.LogInformation("Exchange sync (customer {CustomerId}) finished. CorrelationId={CorrelationId}", message.CustomerId, message.CorrelationId);
            }
            catch (OperationCanceledException)
            {
                // CancellationToken.None is passed, so any cancellation comes from inside the
                // service; it is logged as a warning, not an error.
                _logger.LogWarning("Exchange sync (customer {CustomerId}) canceled. CorrelationId={CorrelationId}", message.CustomerId, message.CorrelationId);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so Handle returns normally even when the
                // sync fails.
                _logger.LogError(e, "Exchange sync (customer {CustomerId}) failed: {Message}. CorrelationId={CorrelationId}", message.CustomerId, e.Message, message.CorrelationId);
            }
        }
    }
}
