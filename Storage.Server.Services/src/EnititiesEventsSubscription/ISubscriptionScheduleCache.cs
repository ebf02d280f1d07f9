/*
 * Cached lookup of information about a subscription's owner.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Services.EnititiesEventsSubscription
{
	/// <summary>
	/// Кэширование расписания отправки подписок
	/// </summary>
	public interface ISubscriptionScheduleCache
	{
		/// <summary>
		/// The lookup is keyed by the owner's id alone.
		/// </summary>
		SubscriptionOwnerInfo GetOwnerInfo(long ownerId);
	}
}
