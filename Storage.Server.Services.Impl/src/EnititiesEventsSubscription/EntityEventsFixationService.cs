using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
/// Фиксирует записи событий подписок по записям <see cref="UserActionData"/>, сохранённым в истории действий пользователей.
/// </summary>
public sealed class EntityEventsFixationService : IEntityEventsFixationService
{
	private readonly ISubscribedEntitiesRepository _subscribedEntitiesRepository;
	private readonly IEntityEventRepository _entityEventRepository;
	private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
	private readonly IDocumentRepository _documentRepository;
	private readonly ILogger _logger;

	public EntityEventsFixationService(ISubscribedEntitiesRepository subscribedEntitiesRepository, IEntityEventRepository entityEventRepository,
		IDirectoryHierarchyRepository directoryHierarchyRepository, IDocumentRepository documentRepository, ILoggerFactory loggerFactory)
	{
		_subscribedEntitiesRepository = subscribedEntitiesRepository;
		_entityEventRepository = entityEventRepository;
		_directoryHierarchyRepository = directoryHierarchyRepository;
		_documentRepository = documentRepository;
		_logger = loggerFactory.CreateLogger(GetType());
	}

	/// <inheritdoc />
	public void Fixate(IReadOnlyCollection<UserActionData> savedActions)
	{
		if(savedActions == null || savedActions.Count == 0)
		{
			return;
		}

		// Each action is handled on its own. A failure is logged and the loop moves on to the next
		// action, so one bad entry does not stop the rest and the exception never reaches the
		// caller.
		foreach(var action in savedActions)
		{
			try
			{
				FixateAction(action);
			}
			catch(Exception ex)
			{
				_logger.LogError(ex, "Не удалось зафиксировать событие подписки для действия {ActionId}", action.Id);
			}
		}
	}

	/// <summary>
	/// Определяет вид записи истории и создаёт соответствующие события подписок.
	/// </summary>
	private void FixateAction(UserActionData action)
	{
		// Фиксируются только сохранённые действия, связанные с конкретным объектом
		if(action.Id <= 0 || action.EntityId == null || action.EntityId <= 0)
		{
			return;
		}

		// Дополнительные записи не порождают событий
		if(action.IsAdditional)
		{
			return;
		}

		var entityId = action.EntityId.Value;
		switch (action.Type)
		{
			// Редактирование документа
			case UserActionType.EditDocument:
				FixateSelfAndAncestors(action, entityId, EntityTypes.Document, 102, 203,
					GetDocumentAncestors(entityId));
				break;
			// Изменение свойств документа
			case UserActionType.EditDocumentWithJson:
			case UserActionType.RenameDocument:
				FixateSelfAndAncestors(action, entityId, EntityTypes.Document, 101, 202,
					GetDocumentAncestors(entityId));
				break;
			// Редактирование папки
			case UserActionType.EditDirectory:
				FixateSelfAndAncestors(action, entityId, EntityTypes.Directory, 201, 206,
					_directoryHierarchyRepository.GetParents(entityId));
				break;
			// Добавление документа и замена файла относятся только к папкам документа
			case UserActionType.AddDocument:
			case UserActionType.ReplaceFile:
				FixateAncestorsOnly(action, GetDocumentAncestors(entityId), 204);
				break;
			// Добавление папки — для родительских папок
			case UserActionType.AddDirectory:
				FixateAncestorsOnly(action, _directoryHierarchyRepository.GetParents(entityId), 205);
				break;
			// Удаление / восстановление документа и удаление файла
			case UserActionType.DeleteDocument:
			case UserActionType.RestoreDocument:
			case UserActionType.RemoveFile:
				FixateSelfAndAncestors(action, entityId, EntityTypes.Document, 104, 209,
					GetDeletedEntityAncestors(action, entityId, isDocument: true));
				break;
			// Удаление / восстановление папки
			case UserActionType.RemoveDirectory:
			case UserActionType.RestoreDirectory:
			case UserActionType.EditDirectoryRestriction:
				// Removal, restoration and restriction changes of a folder all share one pair of
				// event types, and the ancestor type is the same one used for removed documents.
				FixateSelfAndAncestors(action, entityId, EntityTypes.Directory, 211, 209,
					GetDeletedEntityAncestors(action, entityId, isDocument: false));
				break;
			// Перемещение документа между папками
			case UserActionType.MoveDocument:
				FixateMove(action);
				break;
			// Перемещение папки между папками
			case UserActionType.MoveDirectory:
				FixateDirectoryMove(action);
				break;
		}
	}

	/// <summary>
	/// Фиксирует событие для самого объекта и отдельно для его родительских папок.
	/// </summary>
	private void FixateSelfAndAncestors(UserActionData action, long entityId, EntityTypes entityType, int selfEventType, int ancestorEventType,
		ICollection<long>? ancestorDirectoryIds)
	{
		var selfSubscribedEntities = _subscribedEntitiesRepository.GetSubscribedEntities(new[] { entityId }, entityType);
		CreateEvent(action, entityId, entityType, selfEventType, selfSubscribedEntities.Select(s => s.SubscriptionId).ToList());
		FixateAncestorsOnly(action, ancestorDirectoryIds, ancestorEventType);
	}

	/// <summary>
	/// Фиксирует событие только для переданных родительских папок.
	/// </summary>
	private void FixateAncestorsOnly(UserActionData action, ICollection<long>? ancestorDirectoryIds, int ancestorEventType)
	{
		if (ancestorDirectoryIds == null || ancestorDirectoryIds.Count == 0)
		{
			return;
		}

		// One event is created for all matching folder subscriptions together, and only when at
		// least one exists, so no event record is written without subscriptions.
		var ancestorSubscribedEntities = _subscribedEntitiesRepository.GetSubscribedEntities(ancestorDirectoryIds, EntityTypes.Directory);
		if (ancestorSubscribedEntities.Count == 0)
		{
			return;
		}

		// The ancestor event is stored against the acting item, not against the folders. Distinct
		// keeps a subscription that matches several folders in the list from being linked twice to
		// the same event.
		CreateEvent(action, action.EntityId!.Value, action.EntityType, ancestorEventType, ancestorSubscribedEntities.Select(s => s.SubscriptionId).Distinct().ToList());
	}

	/// <summary>
	/// Фиксирует перемещение документа: для самого документа и для папок-предков
	/// старой и новой папки (без учёта общих).
	/// </summary>
	private void FixateMove(UserActionData action)
	{
		var json = TryDeserializePayload<MoveDocumentUserActionJson>(action.Json);
		// The move is logged and dropped unless both the old and the new folder are present. No
		// self event is written in that case either.
		if (json?.OldDirectory == null || json.NewDirectory == null)
		{
			_logger.LogWarning("Не удалось разобрать данные перемещения для действия {ActionId} — событие подписки не зафиксировано.", action.Id);
			return;
		}

		FixateMoveByAncestors(action, json.OldDirectory.Id, json.NewDirectory.Id, 103);
	}

	/// <summary>
	/// Фиксирует перемещение папки в другую папку: для самой папки и папок-предков
	/// исходной и конечной папки (без учёта общих).
	/// </summary>
	private void FixateDirectoryMove(UserActionData action)
	{
		var json = TryDeserializePayload<DirectoryUserActionJson>(action.Json);
		// ParentId is taken as the folder that was left and ToDirectoryId as the folder that was
		// entered.
		if (json?.ParentId == null || json.ToDirectoryId == null)
		{
			_logger.LogWarning("Не удалось разобрать данные перемещения папки для действия {ActionId} — событие подписки не зафиксировано.", action.Id);
			return;
		}

		FixateMoveByAncestors(action, json.ParentId.Value, json.ToDirectoryId.Value, 210);
	}

	/// <summary>
	/// Обобщённое фиксирование перемещения: для перемещаемой сущности, отдельно для папок,
	/// которые она покинула, и для папок, в которые она попала (без общих папок).
	/// </summary>
	private void FixateMoveByAncestors(UserActionData action, long oldParentId, long newParentId, int selfEventType)
	{
		var entityId = action.EntityId!.Value;
		var entityType = action.EntityType;
		var selfSubscribedEntities = _subscribedEntitiesRepository.GetSubscribedEntities(new[] { entityId }, entityType);
		CreateEvent(action, entityId, entityType, selfEventType, selfSubscribedEntities.Select(s => s.SubscriptionId).ToList());

		// Each side's set holds the parent folder itself plus its ancestors, so the folder the
		// item left and the folder it entered are both counted. Example: moving from 5 (ancestors
		// 1, 2) to 7 (ancestors 1, 3) gives left {2, 5} and entered {3, 7}, and folder 1 gets no
		// move event.
		var oldParents = new HashSet<long>(_directoryHierarchyRepository.GetParents(oldParentId)) { oldParentId };
		var newParents = new HashSet<long>(_directoryHierarchyRepository.GetParents(newParentId)) { newParentId };
		// Shared ancestors drop out of both lists, so a subscriber to a common folder gets no left
		// or entered event. If the old and new parents are the same folder, both lists are empty
		// and only the item's own event is written.
		var leftDirectoryIds = oldParents.Except(newParents).ToList();
		var enteredDirectoryIds = newParents.Except(oldParents).ToList();
		FixateAncestorsOnly(action, leftDirectoryIds, 208);
		FixateAncestorsOnly(action, enteredDirectoryIds, 207);
	}

	/// <summary>
	/// Возвращает идентификаторы папок удалённой записи, нуждающиеся в фиксации.
	/// </summary>
	private ICollection<long> GetDeletedEntityAncestors(UserActionData action, long entityId, bool isDocument)
	{
		// The payload is read with the move shape even for removals. If it has an old folder, that
		// folder and its ancestors are used instead of the current location, which may already
		// have changed after the action.
		var json = TryDeserializePayload<MoveDocumentUserActionJson>(action.Json);

		if(json?.OldDirectory != null)
		{
			var ancestors = _directoryHierarchyRepository.GetParents(json.OldDirectory.Id);
			// The folder itself is added to its ancestor list, so subscribers of the immediate
			// folder are notified too.
			ancestors.Add(json.OldDirectory.Id);
			return ancestors;
		}

		if(!isDocument)
		{
			// Without a payload folder, a folder's own ancestors are looked up. The folder itself
			// is not included, because it already gets the self event.
			var directoryAncestors = _directoryHierarchyRepository.GetParents(entityId);
			return directoryAncestors;
		}

		return GetDocumentAncestors(entityId);
	}

	/// <summary>
	/// Возвращает идентификаторы папок, содержащих документ: его текущую папку и её папки-предки.
	/// </summary>
	private ICollection<long> GetDocumentAncestors(long documentId)
	{
		var document = _documentRepository.GetShortById(documentId);
		if (document == null)
		{
			// If the document is not found, an empty list is returned, and FixateAncestorsOnly
			// then writes nothing for the ancestors.
			return Array.Empty<long>();
		}

		var ancestors = _directoryHierarchyRepository.GetParents(document.DirectoryId);
		ancestors.Add(document.DirectoryId);
		return ancestors;
	}

	/// <summary>
	/// Десериализует JSON-поле записи, возвращая null при пустом или некорректном значении.
	/// </summary>
	private static T? TryDeserializePayload<T>(string? json)
		where T : class
	{
		// Empty or blank payloads return null without parsing. Only JsonException is caught, so
		// other errors propagate to the loop in Fixate.
		if(string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		try
		{
			return JsonConvert.DeserializeObject<T>(json!);
		}
		catch(JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Создаёт запись события и привязывает к ней подписки.
	/// </summary>
	private void CreateEvent(UserActionData action, long entityId, EntityTypes entityType, int eventType, List<long> subscriptionIds)
	{
		// Nothing is written when there are no subscriptions, so an item nobody subscribes to
		// leaves no event record.
		if (subscriptionIds == null || subscriptionIds.Count == 0)
		{
			return;
		}

		// The event takes its time from the action date rather than the current time, so events
		// follow the order of the history entries.
		var savedEvent = _entityEventRepository.AddEvent(new EntityEventModel
		{
			ActionId = action.Id,
			EntityId = entityId,
			EntityType = entityType,
			EventType = eventType,
			CreatedAt = action.Date,
		});

		// The saved event's Id is needed first, which is why the event is added before the
		// subscriptions are linked.
		_entityEventRepository.LinkSubscriptions(savedEvent.Id, subscriptionIds);
	}
}
