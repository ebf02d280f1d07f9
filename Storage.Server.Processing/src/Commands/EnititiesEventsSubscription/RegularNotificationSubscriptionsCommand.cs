/*
 * Claims and publishes batches of due subscriptions for the Daily, Weekly and Monthly periods, one
 * period at a time in that order, each with its own message type on the RabbitMq bus. Execute
 * calls the generic Publish once per period with a factory that wraps the id list in the matching
 * batch message. Publish catches claim and publish failures itself, so an error in one period is
 * logged and the following periods still run. After a failed publish, ReleaseAll hands each
 * claimed subscription back to the repository with its HandledAt value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

namespace Storage.Server.Processing.Commands.EnititiesEventsSubscription
{
    public sealed class RegularNotificationSubscriptionsCommand : ICommand
    {
        /// <summary>
        /// This cap applies per period and per Execute call: one run claims at most 200 Daily, 200
        /// Weekly and 200 Monthly subscriptions, which is 600 in all.
        /// </summary>
        private const int BatchSize = 200;

        private readonly IEnititiesEventsSubscriptionRepository _subscriptionRepository;
        private readonly ISingleRmqBus _bus;
        private readonly ILogger _logger;

        public RegularNotificationSubscriptionsCommand(
            IEnititiesEventsSubscriptionRepository subscriptionRepository,
            ISingleRmqBus bus,
            ILoggerFactory loggerFactory)
        {
            _subscriptionRepository = subscriptionRepository;
            _bus = bus;
            _logger = loggerFactory.CreateLogger(GetType());
        }

        /// <summary>
        /// Подписки периодов Daily, Weekly и Monthly захватываются пачками по периодам
        /// и публикуются для рассылки; при сбое публикации захваченные окна освобождаются.
        /// </summary>
        public void Execute()
        {
            Publish(
                EntitiesEventsSubsctiptionNotificationPeriods.Daily,
                ids => new DailySubscriptionsBatchMessage { SubscriptionIds = ids });

            Publish(
                EntitiesEventsSubsctiptionNotificationPeriods.Weekly,
                ids => new WeeklySubscriptionsBatchMessage { SubscriptionIds = ids });

            Publish(
                EntitiesEventsSubsctiptionNotificationPeriods.Monthly,
                ids => new MonthlySubscriptionsBatchMessage { SubscriptionIds = ids });
        }

        /// <summary>
        /// Claims one batch for the given period, turns the claimed ids into a message through
        /// factory and publishes it. It returns early without publishing when the claim throws or
        /// returns nothing.
        /// </summary>
        private void Publish<TMessage>(
            EntitiesEventsSubsctiptionNotificationPeriods period,
            Func<System.Collections.Generic.List<long>, TMessage> factory) where TMessage : class
        {
            System.Collections.Generic.ICollection<Storage.Server.Contracts.EnititiesEventsSubscription.Models.EnititiesEventsSubscriptionModel> claimed;
            try
            {
                claimed = _subscriptionRepository.ClaimDueSubscriptions(period, BatchSize);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка захвата пачки подписок периода {Period}.", period);
                // A failed claim leaves nothing to release, so the method just returns and Execute
                // moves on to the next period.
                return;
            }

            if (claimed.Count == 0)
                return;

            try
            {
                // The factory call sits inside the try, so an exception it throws is handled like
                // a publish failure and releases the batch.
                _bus.Publish(factory(
                    claimed.Select(s => s.Id).ToList()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось опубликовать пачку подписок периода {Period}, освобождаю захваченные окна.", period);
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
                    // A null HandledAt is passed as DateTime.MinValue.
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
