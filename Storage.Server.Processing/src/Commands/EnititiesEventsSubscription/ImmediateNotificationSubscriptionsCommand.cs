/*
 * Claims up to one batch of due subscriptions with the Immediately period from the repository and
 * publishes their ids in a single ImmediateSubscriptionsBatchMessage on the RabbitMq bus. When
 * publishing throws, each claimed subscription is handed back to the repository through
 * ReleaseWindow with the HandledAt value it was claimed with. Claim and release both go through
 * the same repository, and the logger only records failures.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

namespace Storage.Server.Processing.Commands.EnititiesEventsSubscription
{
    public sealed class ImmediateNotificationSubscriptionsCommand : ICommand
    {
        /// <summary>
        /// Upper bound on subscriptions claimed per Execute call, so one call publishes at most 200
        /// ids in one message.
        /// </summary>
        private const int BatchSize = 200;

        private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
        private readonly ISingleRmqBus _bus;
        private readonly ILogger _logger;

        public ImmediateNotificationSubscriptionsCommand(
            IEnititiesEventsSubscriptionRepository subscriptionRepository,
            ISingleRmqBus bus,
            ILoggerFactory loggerFactory)
        {
            _subscriptionRepository = subscriptionRepository;
            _bus = bus;
            _logger = loggerFactory.CreateLogger(GetType());
        }

        /// <summary>
        /// Захватывается ближайшая пачка Immediately-подписок и публикуется для рассылки;
        /// при сбое публикации захваченные окна освобождаются.
        /// </summary>
        public void Execute()
        {
            var claimed = _subscriptionRepository.ClaimDueSubscriptions(
                EntitiesEventsSubsctiptionNotificationPeriods.Immediately, BatchSize);
            // An empty claim publishes nothing. An exception from ClaimDueSubscriptions is not
            // caught here and passes to the caller of Execute.
            if (claimed.Count == 0)
                return;

            try
            {
                _bus.Publish(new ImmediateSubscriptionsBatchMessage
                {
                    SubscriptionIds = claimed.Select(s => s.Id).ToList()
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось опубликовать пачку подписок Immediately, освобождение захваченных окна.");
                // The publish error is logged and swallowed, so Execute returns normally after
                // releasing.
                ReleaseAll(claimed);
            }
        }

        /// <summary>"Слепо" откатывает окно постановки по каждой подписке пачки, чтобы сбой
        /// публикации в RabbitMq не оставил окна захваченными. Каждый сбой освобождения логируется,
        /// освобождение идет дальше по остальным подпискам.</summary>
        private void ReleaseAll(System.Collections.Generic.ICollection<Storage.Server.Contracts.EnititiesEventsSubscription.Models.EnititiesEventsSubscriptionModel> claimed)
        {
            foreach (var subscription in claimed)
            {
                try
                {
                    // A null HandledAt is passed as DateTime.MinValue, so the repository always
                    // receives a non-null timestamp.
                    _subscriptionRepository.ReleaseWindow(
                        subscription.Id, subscription.HandledAt ?? DateTime.MinValue);
                }
                catch (Exception releaseEx)
                {
                    _logger.LogError(releaseEx, "Не удалось освободить окно подписки {SubscriptionId} после сбоя публикации.", subscription.Id);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
