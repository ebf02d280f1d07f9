using System.Collections.Generic;

namespace Storage.Server.Services.EnititiesEventsSubscription
{
	/// <summary>
	/// Обработка уведомлений об окончании срока действия подписок
	/// </summary>
	public interface ISubscriptionEndedNotificationDispatcher
	{
		/// <summary>
		/// Обработать пакет подписок, для которых нужно уведомить владельцев об окончании срока действия
		/// </summary>
		void ProcessBatch(ICollection<long> subscriptionIds);
	}
}
