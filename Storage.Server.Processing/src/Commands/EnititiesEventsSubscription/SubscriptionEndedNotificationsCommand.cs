/*
 * Collects the subscriptions that have pending access losses and publishes their ids in one
 * SubscriptionEndedBatchMessage, with no batch size and no claiming step. Nothing is published
 * when no losses are pending. Exceptions from the repository or the bus are not caught in Execute
 * and reach its caller.
 */
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

namespace Storage.Server.Processing.Commands.EnititiesEventsSubscription
{
    public sealed class SubscriptionEndedNotificationsCommand : ICommand
    {
        private readonly IEntityEventRepository _entityEventRepository;
        private readonly ISingleRmqBus _bus;

        public SubscriptionEndedNotificationsCommand(
            IEntityEventRepository entityEventRepository,
            ISingleRmqBus bus)
        {
            _entityEventRepository = entityEventRepository;
            _bus = bus;
        }

        public void Execute()
        {
            var pending = _entityEventRepository.GetPendingAccessLosses();
            // Several losses can belong to one subscription, so the ids are de-duplicated: losses
            // for subscriptions 5, 5 and 7 yield [5, 7].
            var subscriptionIds = pending.Select(loss => loss.SubscriptionId).Distinct().ToList();
            if (subscriptionIds.Count > 0)
            {
                _bus.Publish(new SubscriptionEndedBatchMessage
                {
                    SubscriptionIds = subscriptionIds
                });
            }
        }

        public void Dispose()
        {
        }
    }
}
