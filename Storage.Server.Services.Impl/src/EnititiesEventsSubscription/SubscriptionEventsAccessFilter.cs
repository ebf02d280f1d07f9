using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.EnititiesEventsSubscription;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Фильтрация событий подписок по правам доступа на момент доставки уведомления.
	/// Пользователю доставляется только то, что он в данный момент может прочитать.
	/// </summary>
	public static class SubscriptionEventsAccessFilter
	{
		/// <summary>
		/// Возвращает события, доступные владельцу подписки, и множество пар сущностей, которые ему сейчас можно прочитать.
		/// Для событий удаления проверка доступа не выполняется: сущность к этому моменту уже удалена,
		/// а пользователь, видевший её во время жизни, должен узнать об удалении.
		/// </summary>
		/// <param name="accessRightsService">Сервис проверки прав доступа.</param>
		/// <param name="documentRepository">Репозиторий документов.</param>
		/// <param name="documentDirectoryRepository">Репозиторий папок.</param>
		/// <param name="owner">Владелец подписки.</param>
		/// <param name="events">События, попавшие под подписку.</param>
		public static SubscriptionEventsAccess Filter(
			IAccessRightsService accessRightsService,
			IDocumentRepository documentRepository,
			IDocumentDirectoryRepository documentDirectoryRepository,
			User owner,
			ICollection<EntityEventModel> events)
		{
			var resolver = new SubscriptionReadAccessResolver(accessRightsService, documentRepository, documentDirectoryRepository);
			var readable = new HashSet<(long EntityId, EntityTypes EntityType)>();

			// Duplicate events for one entity are collapsed first so each entity is checked once,
			// and grouping by type gives one access query per entity type.
			foreach (var group in events.Select(e => (e.EntityId, e.EntityType)).Distinct().GroupBy(key => key.EntityType))
			{
				var ids = group.Select(key => key.EntityId).ToList();
				foreach (var id in resolver.GetReadableIds(owner, group.Key, ids))
				{
					readable.Add((id, group.Key));
				}
			}

			// Deletion and move events pass even when the entity is not in the readable set,
			// because by delivery time it may be gone or outside the folder and the access check
			// would drop it.
			var result = events
				.Where(e => readable.Contains((e.EntityId, e.EntityType)) || IsDeletion(e.EventType))
				.ToList();

			// The readable set is returned alongside the events so callers can tell which entities
			// may still be shown, for example by name, without repeating the check.
			return new SubscriptionEventsAccess(result, readable);
		}

		/// <summary>
		/// Определяет, является ли событие удалением или перемещением (удаление из папки подписки) сущности.
		/// Для них проверка чтения не применяется.
		/// </summary>
		private static bool IsDeletion(int eventType)
		{
			// Moves are treated like deletions here; any other event type for an unreadable entity
			// is dropped.
			return eventType == Storage.Server.Contracts.EnititiesEventsSubscription.Consts.DiskEntityEventsConsts.DocEvents.Deleted
				|| eventType == Storage.Server.Contracts.EnititiesEventsSubscription.Consts.DiskEntityEventsConsts.DirectoryEvents.DirectoryDeleted
				|| eventType == Storage.Server.Contracts.EnititiesEventsSubscription.Consts.DiskEntityEventsConsts.DocEvents.Moved;
		}
	}
}
