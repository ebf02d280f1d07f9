using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Проверка возможности чтения сущностей в момент доставки уведомления с учётом владения
	/// и доступа к папке вложенного документа.
	/// </summary>
	public sealed class SubscriptionReadAccessResolver
	{
		private readonly IAccessRightsService _accessRightsService;
		private readonly IDocumentRepository _documentRepository;
		private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

		/// <param name="accessRightsService">Сервис проверки прав доступа.</param>
		/// <param name="documentRepository">Репозиторий документов.</param>
		/// <param name="documentDirectoryRepository">Репозиторий папок.</param>
		public SubscriptionReadAccessResolver(
			IAccessRightsService accessRightsService,
			IDocumentRepository documentRepository,
			IDocumentDirectoryRepository documentDirectoryRepository)
		{
			_accessRightsService = accessRightsService;
			_documentRepository = documentRepository;
			_documentDirectoryRepository = documentDirectoryRepository;
		}

		/// <summary>
		/// Возвращает идентификаторы сущностей, которые пользователь сейчас может прочитать.
		/// Сначала проверяются явные права на чтение. Для оставшихся документов учитываются
		/// владение документом и право чтения его папки, для оставшихся папок — владение папкой.
		/// </summary>
		/// <param name="user">Пользователь.</param>
		/// <param name="type">Тип сущностей.</param>
		/// <param name="ids">Идентификаторы сущностей.</param>
		public HashSet<long> GetReadableIds(User user, EntityTypes type, ICollection<long> ids)
		{
			var readableIds = _accessRightsService
				.HasRights(ids, user, type, AccessType.Read)
				.ToHashSet();

			// Only ids without explicit read rights go to the costlier ownership and folder
			// checks.
			var remainingIds = ids.Where(id => !readableIds.Contains(id)).ToList();

			if (remainingIds.Count == 0)
			{
				return readableIds;
			}

			// Any other entity type gets only the explicit-rights result.
			switch (type)
			{
				case EntityTypes.Document:
					readableIds.UnionWith(GetReadableDocumentIds(user, remainingIds));
					break;

				case EntityTypes.Directory:
					readableIds.UnionWith(GetOwnedDirectoryIds(user, remainingIds));
					break;
			}

			return readableIds;
		}

		/// <summary>
		/// Проверяет чтение документов через владение и доступ к их папкам.
		/// Владелец документа читает его всегда.
		/// </summary>
		private IEnumerable<long> GetReadableDocumentIds(User user, List<long> documentIds)
		{
			var documents = _documentRepository.GetShort(documentIds);
			// Owned documents are readable regardless of folder, so their folders are excluded
			// from the rights query.
			var readableDirectoryIds = documents
				.Where(document => document.OwnerId != user.Id)
				.Select(document => document.DirectoryId)
				.Distinct()
				.ToList();

			// An empty folder list skips the rights call; this happens when the user owns every
			// remaining document.
			var readableDirectories = readableDirectoryIds.Count == 0
				? new HashSet<long>()
				: _accessRightsService
					.HasRights(readableDirectoryIds, user, EntityTypes.Directory, AccessType.Read)
					.ToHashSet();

			// Documents the repository no longer returns drop out here, so a deleted document is
			// never reported readable.
			return documents
				.Where(document => document.OwnerId == user.Id || readableDirectories.Contains(document.DirectoryId))
				.Select(document => document.Id);
		}

		/// <summary>
		/// Проверяет владение папками.
		/// </summary>
		private IEnumerable<long> GetOwnedDirectoryIds(User user, List<long> directoryIds)
		{
			// Folders are only readable through ownership here; folder-level rights were already
			// checked in the explicit-rights step.
			return _documentDirectoryRepository.GetByIds(directoryIds)
				.Where(directory => directory.OwnerId == user.Id)
				.Select(directory => directory.Id);
		}
	}
}
