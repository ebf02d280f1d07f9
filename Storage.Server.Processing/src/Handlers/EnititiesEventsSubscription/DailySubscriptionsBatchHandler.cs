/*
 * Receives a DailySubscriptionsBatchMessage and forwards its subscription ids to
 * IEntityEventsNotificationDispatcher.ProcessBatch with the Daily period; the immediate, weekly
 * and monthly handlers call the same dispatcher and differ only in the period they pass.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Processing.Handlers.EnititiesEventsSubscription
{
	/// <summary>
	/// Handler for daily entity event subscription notification batches.
	/// </summary>
	public sealed class DailySubscriptionsBatchHandler : IMessageHandler<DailySubscriptionsBatchMessage>
	{
		private readonly IEntityEventsNotificationDispatcher _dispatcher;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dispatcher">Entity event notification dispatcher.</param>
		public DailySubscriptionsBatchHandler(IEntityEventsNotificationDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <inheritdoc/>
		public void Handle(DailySubscriptionsBatchMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// A null message throws before dispatch; the id list is passed as it is, with no check
			// for null or empty.
			_dispatcher.ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods.Daily, message.SubscriptionIds);
		}
	}
}
