/*
 * Receives an ImmediateSubscriptionsBatchMessage and forwards its subscription ids to
 * IEntityEventsNotificationDispatcher.ProcessBatch with the Immediately period; the daily, weekly
 * and monthly handlers use the same dispatcher and differ only in the period value.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Processing.Handlers.EnititiesEventsSubscription
{
	/// <summary>
	/// Handler for immediate entity event subscription notification batches.
	/// </summary>
	public sealed class ImmediateSubscriptionsBatchHandler : IMessageHandler<ImmediateSubscriptionsBatchMessage>
	{
		private readonly IEntityEventsNotificationDispatcher _dispatcher;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dispatcher">Entity event notification dispatcher.</param>
		public ImmediateSubscriptionsBatchHandler(IEntityEventsNotificationDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <inheritdoc/>
		public void Handle(ImmediateSubscriptionsBatchMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// A null message throws before dispatch; the subscription ids reach the dispatcher
			// unchanged, including when null or empty.
			_dispatcher.ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods.Immediately, message.SubscriptionIds);
		}
	}
}
