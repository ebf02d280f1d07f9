using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using System.Collections.Generic;

namespace Storage.Server.Services.EnititiesEventsSubscription
{
	/// <summary>
	/// Подготовка и отправка уведомлений из задач
	/// </summary>
	public interface IEntityEventsNotificationDispatcher
	{
		/// <summary>
		/// Processes one batch of subscription ids for a single notification period.
		/// </summary>
		void ProcessBatch(EntitiesEventsSubsctiptionNotificationPeriods period, ICollection<long> subscriptionIds);
	}
}
