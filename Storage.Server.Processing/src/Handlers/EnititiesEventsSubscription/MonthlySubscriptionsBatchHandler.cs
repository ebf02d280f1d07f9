/*
 * Receives a MonthlySubscriptionsBatchMessage and passes its subscription ids to
 * IEntityEventsNotificationDispatcher.ProcessBatch with the Monthly period; the daily, immediate
 * and weekly handlers share that dispatcher and differ only in the period they supply.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Messages;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Processing.Handlers.EnititiesEventsSubscription
{
	/// <summary>
	/// Handler for monthly entity event subscription notification batches.
	/// </summary>
	public sealed class MonthlySubscriptionsBatchHandler : IMessageHandler<MonthlySubscriptionsBatchMessage>
	{
		private readonly IEntityEventsNotificationDispatcher _dispatcher;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dispatcher">Entity event notification dispatcher.</param>
		public MonthlySubscriptionsBatchHandler(IEntityEventsNotificationDispatcher dispatcher)
		{
			_dispatcher = dispatcher;
		}

		/// <inheritdoc/>
		public void Handle(MonthlySubscriptionsBatchMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// A null message throws before dispatch; the id list is handed over unchanged, with no
			// check for null or empty.
			_dispatcher.ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods.Monthly, message.SubscriptionIds);
		}
	}
}
