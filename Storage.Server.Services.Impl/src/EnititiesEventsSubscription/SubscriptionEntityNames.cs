using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Dal.Files;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Вспомогательные методы — резолвинг имён сущностей, на которые указывают подписки.
	/// </summary>
	internal static class SubscriptionEntityNames
	{
		/// <summary>
		/// Получает имена сущностей по их типам и идентификаторам.
		/// Для документов используется метод <c>GetShort</c>, для папок — <c>GetByIds</c>.
		/// </summary>
		public static Dictionary<(long EntityId, EntityTypes EntityType), string> Resolve(
			IDocumentRepository documentRepository,
			IDocumentDirectoryRepository directoryRepository,
			ICollection<(long EntityId, EntityTypes EntityType)> entityKeys)
		{
			// Entities the repositories do not return get no entry, so callers must handle a
			// missing key rather than expect every requested pair to be present.
			var names = new Dictionary<(long EntityId, EntityTypes EntityType), string>();

			var documentIds = entityKeys
				.Where(k => k.EntityType == EntityTypes.Document)
				.Select(k => k.EntityId)
				.ToList();

			// Skipping the call for an empty list avoids querying the repository with no ids.
			if (documentIds.Count > 0)
			{
				foreach (var document in documentRepository.GetShort(documentIds))
				{
					names[(document.Id, EntityTypes.Document)] = document.Name;
				}
			}

			// Documents and folders are resolved separately because an id alone does not identify
			// the entity; the same number can name both a document and a folder.
			var directoryIds = entityKeys
				.Where(k => k.EntityType == EntityTypes.Directory)
				.Select(k => k.EntityId)
				.ToList();

			if (directoryIds.Count > 0)
			{
				foreach (var directory in directoryRepository.GetByIds(directoryIds))
				{
					names[(directory.Id, EntityTypes.Directory)] = directory.Name;
				}
			}

			return names;
		}
	}
}
