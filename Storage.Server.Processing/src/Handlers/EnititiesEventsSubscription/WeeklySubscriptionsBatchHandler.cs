/*
 * Receives a WeeklySubscriptionsBatchMessage and forwards its subscription ids to
 * IEntityEventsNotificationDispatcher.ProcessBatch with the Weekly period; the daily, immediate
 * and monthly handlers share this dispatcher and differ only in the period argument.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Processing.Handlers.EnititiesEventsSubscription
{
	/// <summary>
	/// Handler for weekly entity event subscription notification batches.
	/// </summary>
	public sealed class WeeklySubscriptionsBatchHandler : IMessageHandler<WeeklySubscriptionsBatchMessage>
	{
		private readonly IEntityEventsNotificationDispatcher _dispatcher;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dispatcher">Entity event notification dispatcher.</param>
		public WeeklySubscriptionsBatchHandler(IEntityEventsNotificationDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <inheritdoc/>
		public void Handle(WeeklySubscriptionsBatchMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// A null message throws before dispatch; the ids reach the dispatcher as they are,
			// with no check for null or empty.
			_dispatcher.ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods.Weekly, message.SubscriptionIds);
		}
	}
}
