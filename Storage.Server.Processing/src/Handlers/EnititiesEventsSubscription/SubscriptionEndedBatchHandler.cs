/*
 * Receives a SubscriptionEndedBatchMessage and hands its subscription ids to
 * ISubscriptionEndedNotificationDispatcher.ProcessBatch; unlike the periodic handlers, this one
 * uses a separate dispatcher and passes no period.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Processing.Handlers.EnititiesEventsSubscription
{
	/// <summary>
	/// Handler for subscription-ended notification batches.
	/// </summary>
	public sealed class SubscriptionEndedBatchHandler : IMessageHandler<SubscriptionEndedBatchMessage>
	{
		private readonly ISubscriptionEndedNotificationDispatcher _dispatcher;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dispatcher">Subscription-ended notification dispatcher.</param>
		public SubscriptionEndedBatchHandler(ISubscriptionEndedNotificationDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <inheritdoc/>
		public void Handle(SubscriptionEndedBatchMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// A null message throws before this call; the ids are passed through unchanged,
			// including when null or empty.
			_dispatcher.ProcessBatch(message.SubscriptionIds);
		}
	}
}
