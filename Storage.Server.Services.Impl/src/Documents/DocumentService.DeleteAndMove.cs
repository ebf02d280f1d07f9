/*
 * Deletes, moves and restores documents and labels for a user, deletes individual document
 * versions, and checks for name conflicts in trash before a restore. DeleteDocument visits each
 * distinct requested document, checks delete rights, and either moves it into the user's trash or
 * the global trash or removes it permanently. It collects audit records, owners whose metrics need
 * recalculating and directories whose sizes changed, saves the history, then queues recalculation
 * messages. MoveDocument validates access first, keeps documents the user may delete plus every
 * label, resolves a target per document, and still saves history for finished moves when a later
 * move throws.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Service.Registry;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Files;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

using System;
using System.Collections.Generic;
using System.Linq;

using FileEntity = Storage.Server.Dal.Files.Entities.FileEntity;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
	/// <summary>
	/// Returns true if at least one document was trashed or permanently deleted, and false for
	/// empty ids or when every document was skipped. Passing remove as true forces permanent
	/// deletion even for documents that would otherwise go to trash.
	/// </summary>
	public bool DeleteDocument(long[] ids, User user, bool remove = false)
	{
		ArgumentNullException.ThrowIfNull(user);
		if (!ids.FastAny())
		{
			return false;
		}
		var result = false;


		// docIds has duplicates removed, but originalIds keeps every requested id.
		var docIds = ids.Distinct().ToList();
		// GetShort is given distinct ids, so each document is processed once, and ids that are not
		// found simply drop out.
		var docsInfo = _documentRepository.GetShort(docIds).ToList();
		var originalIds = ids.ToList();
		// userTrashDir keeps the user's trash so that trashDir can be reset at the start of each
		// iteration.
		var trashDir = _directoryService.GetTrashDocumentDirectory(user);
		var userTrashDir = trashDir;
		var globalTrashDir = _directoryService.GetFolderByType(user, DirectoryType.GlobalTrash);
		var directoryIds = docsInfo.Select(x => x.DirectoryId).Distinct().ToList();
		// A document whose directory is missing from this map is skipped at the ContainsKey check
		// below.
		var directoryMap = _documentDirectoryRepository.GetByIds(directoryIds).ToDictionary(x => x.Id);
		var history = new List<UserActionData>();
		// ownersForRecalc is a set, so each owner gets one metrics message; pathsUnchanged serves
		// as a set of directory ids whose size must be recalculated.
		var ownersForRecalc = new HashSet<long>();
		var pathsUnchanged = new Dictionary<long, long>();
		var movedToTrash = false;

		foreach (var docInfo in docsInfo)
		{
			// The previous iteration may have switched trashDir to the global trash.
			trashDir = userTrashDir;
			var entityType = EntityTypes.Document;
			var entityTypeFavorite = EntityTypes.Document;
			var userActionType = UserActionType.DeleteDocument;
			if (docInfo.Type.IsLabel())
			{
				entityType = EntityTypes.DocumentLabel;
				entityTypeFavorite = EntityTypes.DocumentLabel;
				userActionType = UserActionType.DeleteDocumentLabel;
			}

			if (!directoryMap.ContainsKey(docInfo.DirectoryId))
			{
				continue;
			}

			var sourceDir = directoryMap[docInfo.DirectoryId];
			// Documents in Global, SortData or Favorites directories are skipped.
			if (sourceDir is null || sourceDir.Type is DirectoryType.Global or DirectoryType.SortData or DirectoryType.Favorites)
			{
				continue;
			}

			var userId = user.Id;
			// Delete rights on the directory are enough; otherwise the document's own delete right
			// is checked.
			if (!_directoryService.HasRightsToDirectory(sourceDir, user, AccessType.Delete))
			{
				if (!HasRightsToDocuments(user, AccessType.Delete, new List<long> { docInfo.Id }).FastAny())
				{
					continue;
				}
			}

			var moveToTrash = false;
			// Worked cases: a document in an ordinary folder is moved into the user's trash. One
			// already in the global trash is deleted permanently as DeleteGlobalTrashDocument. One
			// in the user's trash moves to the global trash as DeleteTrashDocument when a global
			// trash exists, and is otherwise deleted permanently.
			moveToTrash = docInfo.DirectoryId != trashDir.Id;

			if (globalTrashDir?.Id == docInfo.DirectoryId)
			{
				moveToTrash = false;
				userActionType = UserActionType.DeleteGlobalTrashDocument;
			}

			if (docInfo.DirectoryId == trashDir.Id)
			{
				//Если удаляешь документ из глобального конвертера или сортировщика
				if (globalTrashDir is not null)
				{
					// For this document trashDir holds the global trash; the next one starts from
					// the user's trash again.
					trashDir = globalTrashDir;
					moveToTrash = true;
					userActionType = UserActionType.DeleteTrashDocument;
					_entityVisibilityLossDetector.UnsubscribeNonSuperAdmins(EntityTypes.Document, docInfo.Id);
				}
			}

			// remove overrides every case above.
			if (remove == true)
			{
				moveToTrash = false;
			}

			if (moveToTrash)
			{
				// Only the current user's read mark is removed, for this one document.
				foreach (var documentId in new[] { docInfo.Id })
				{
					_userReadRepository.Remove(documentId, userId, entityType);
				}

				_accessRightsService.DeleteEntityAccessRights(entityType, new[] { docInfo.Id });
				_favoriteRepository.Remove(new[] { docInfo.Id }.ToList(), entityTypeFavorite);

				result = true;
				pathsUnchanged.TryAdd(docInfo.DirectoryId, docInfo.DirectoryId);
				pathsUnchanged.TryAdd(trashDir.Id, trashDir.Id);
				movedToTrash = true;

				// Appends the current UtcNow ticks to the hash, e.g. "abc" becomes "abc_<ticks>".
				// A hash that already contains '_' is left as is.
				var docName = docInfo.Hash ?? string.Empty;
				if (!docName.Contains('_'))
				{
					docInfo.Hash = $"{docName}_{DateTime.UtcNow.Ticks}";
				}

				// Labels record where they came from, which MoveDocument's whole restore reads
				// back, except when they come from the global trash or Sortdir.
				if (docInfo.Type.IsLabel() && sourceDir.Type != DirectoryType.GlobalTrash &&
					sourceDir.Type != DirectoryType.Sortdir)
				{
					docInfo.SourceDirectoryId = docInfo.DirectoryId;
				}

				docInfo.DirectoryId = trashDir.Id;
				// Owner metrics are queued only when the document lands in the global trash, not
				// in a user trash.
				if (globalTrashDir is not null && globalTrashDir.Id == docInfo.DirectoryId)
				{
					AddRecalcOwner(ownersForRecalc, docInfo);
				}
				_documentRepository.Save(new List<DocumentInfo> { docInfo });
				// Clears both the share flag and the has-rights flag.
				ChangeAccessFlags(new List<long> { docInfo.Id }, false);
				_userHiddenEntitiesRepository.Remove(EntityTypes.Document, docInfo.Id, user.Id);
			}
			else
			{
				result = true;
				// In the permanent branch, the source directory is queued for size recalculation
				// only for non-label documents and only when remove is false.
				if (!remove && docInfo.Type != DocumentType.Label && docInfo.Type != DocumentType.EntityLabel)
				{
					pathsUnchanged.TryAdd(docInfo.DirectoryId, docInfo.DirectoryId);
				}

				if (docInfo.Type is DocumentType.Label or DocumentType.EntityLabel)
				{
					DeleteDocumentLabel(docInfo);
				}
				else
				{
					DeleteDocumentFull(docInfo);
				}

				_favoriteRepository.Remove(new[] { docInfo.Id }.ToList(), entityTypeFavorite);
				AddRecalcOwner(ownersForRecalc, docInfo);
			}

			// For a trashed document, DirectoryId here is already the trash directory's id, while
			// DirectoryName is the source directory's name.
			var actionData = new UserActionData
			{
				Date = DateTime.UtcNow,
				EntityType = entityType,
				EntityId = docInfo.Id,
				Type = userActionType,
				UserId = userId,
				CustomerId = user.CustomerId,
				Obj = new DeleteDocumentUserActionJson
				{
					Id = docInfo.Id,
					Name = docInfo.Name,
					DirectoryId = docInfo.DirectoryId,
					DirectoryName = sourceDir.Name,
					Context = user?.ApiContext
				}
			};

			// Plain deletes also get a folder-scoped record marked IsAdditional. Its EntityId is
			// the document's current DirectoryId, which is the trash id after a move.
			if (userActionType == UserActionType.DeleteDocument || userActionType == UserActionType.DeleteDocumentLabel)
			{
				var folderData = actionData.Clone();
				folderData.EntityType = EntityTypes.Folder;
				folderData.EntityId = docInfo.DirectoryId;
				folderData.IsAdditional = true;
				history.Add(folderData);
			}

			history.Add(actionData);
		}

		// trashDir still holds the value left by the last processed document, so only that trash
		// directory's timestamp is updated.
		if (movedToTrash)
		{
			TouchTrashDirectory(trashDir.Id);
		}

		_userActionService.Save(history);

		// Recalculation runs after history is saved. A publishing failure is logged and does not
		// change the returned result.
		try
		{
			foreach (var ownerId in ownersForRecalc)
			{
				RecalcUserMetrics(ownerId);
			}

			if (pathsUnchanged.FastAny())
			{
				foreach (var directory in pathsUnchanged)
				{
					_singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = directory.Key });
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Send recalculate sizes error");
		}

		return result;
	}

	/// <summary>
	/// A timestamp update failure is only logged as a warning and never stops the delete.
	/// </summary>
	private void TouchTrashDirectory(long trashId)
	{
		try
		{
			_documentDirectoryRepository.UpdateTimestamp(trashId);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Не удалось обновить дату изменения корзины {TrashId}", trashId);
		}
	}

	/// <summary>
	/// Both flags are set to the same value.
	/// </summary>
	private void ChangeAccessFlags(List<long> markIds, bool hasFlags)
	{
		_documentRepository.UpdateShare(markIds, hasFlags);
		_documentRepository.MarkHasRights(markIds, hasFlags);
	}

	/// <summary>
	/// Needs write rights. Only versions without a RevisionId, other than the current file, and
	/// named in fileIds are deleted. Example: current file 10, version 11, and version 12 with a
	/// RevisionId, with request [10, 11, 12], deletes only 11.
	/// </summary>
	public bool DeleteVersionDocument(long? documentId, User user, long[] fileIds)
	{
		if (documentId is null) return false;
		if (fileIds is null) return false;

		var document = _documentRepository
			.GetShort([documentId.Value])
			.FirstOrDefault();
		if (document is null) return false;

		if (!HasRightsToDocuments(user, AccessType.Write, [document.Id]).FastAny())
		{
			return false;
		}

		var requestedIds = fileIds.ToHashSet();
		var fileIdsToDelete = _documentRepository.GetVersions(document.Id)
			.Where(x => !x.RevisionId.HasValue)
			.Select(x => x.FileId)
			.Where(x => x != document.FileId && requestedIds.Contains(x))
			.ToList();

		if (fileIdsToDelete.Count == 0) return false;

		// Preview links are read before the version rows are removed so their files can be deleted
		// along with the versions.
		var links = _filePreviewRepository.GetByFileId(fileIdsToDelete).ToList();

		var deleted = _documentRepository.DeleteVersions(document.Id, fileIdsToDelete);

		if (deleted.Count == 0) return false;

		DocumentVersionFiles.Delete(_fileService, _logger, document.Id, deleted, links);

		_userActionService.Save(deleted
			.Where(x => !x.RevisionId.HasValue)
			.SelectMany(x => DocumentVersionAuditActions.Create(UserActionType.DeleteDocumentVersion, document, x.FileId, user)).ToList());

		if (document.OwnerId is not null)
		{
			RecalcUserMetrics(document.OwnerId.Value);
		}

		SendRecalcEvent(document);
		return true;
	}

	/// <summary>
	/// The comparison with a null OwnerId is false, so null, zero and negative owners are skipped.
	/// </summary>
	private static void AddRecalcOwner(HashSet<long> ownerIds, DocumentInfo document)
	{
		if (document.OwnerId > 0)
		{
			ownerIds.Add(document.OwnerId.Value);
		}
	}

	private void RecalcUserMetrics(long userId)
	{
		TryEnqueuePostUploadMessage(
			new CalcUserMetricsDocumentMessage { UserId = userId },
			nameof(CalcUserMetricsDocumentMessage),
			userId: userId);
	}

	/// <summary>
	/// Physical files are deleted first, then rights, favorites, links, the document row and
	/// subscriptions. OwnerId must be non-null, or the Value access throws.
	/// </summary>
	private List<long> DeleteDocumentFull(DocumentInfo document)
	{
		ArgumentNullException.ThrowIfNull(document);

		var result = new List<long> { document.Id };
		// Distinct is needed because the preview and version lists can repeat ids.
		var filesToDelete = GetAllFilesFoDocument(document);
		_fileService.Delete(filesToDelete.Distinct().ToList(), true);

		var documentIds = new[] { document.Id };
		_accessRightsService.DeleteEntityAccessRights(EntityTypes.Document, documentIds);
		_favoriteRepository.Remove(documentIds, document.OwnerId!.Value, EntityTypes.Document);
		_linkItemRepository.DeleteLink(documentIds, EntityTypes.Document);

		_documentRepository.Delete(document.Id);
		_subscribedEntitiesRepository.DeleteEntitiesFromAllSubscriptions(documentIds, EntityTypes.Document);

		return result;
	}

	private void DeleteDocumentLabel(DocumentInfo document)
	{
		var ids = new[] { document.Id };
		_favoriteRepository.Remove(ids, document.OwnerId!.Value, EntityTypes.DocumentLabel);
		_documentRepository.Delete(document.Id);
	}

	/// <summary>
	/// Collects the main file, every version file and the previews linked to those. It then adds
	/// the original file if it differs from the main one, the preview file once, and the offline
	/// file. Previews of the original and offline files are not looked up, and a cached preview
	/// entry is cleared.
	/// </summary>
	private List<long> GetAllFilesFoDocument(DocumentInfo document)
	{
		var result = new List<long> { document.FileId };
		var documentVersions = _documentRepository.GetVersions(document.Id).Select(x => x.FileId);
		result.AddRange(documentVersions);
		foreach (var previewFileLink in _filePreviewRepository.GetByFileId(result))
		{
			result.Add(previewFileLink.PreviewFileId);
		}
		if (document.OriginalFileId.HasValue && document.OriginalFileId != document.FileId)
		{
			result.Add(document.OriginalFileId.Value);
		}
		if (document.PreviewFileId != null)
		{
			if (!result.Contains(document.PreviewFileId.Value))
			{
				result.Add(document.PreviewFileId.Value);
			}

			if (_previewCache.IsExists(document.PreviewFileId.Value))
			{
				_previewCache.SetValue(document.PreviewFileId.Value, null);
			}
		}

		if (document.OfflineFileId is not null)
		{
			result.Add(document.OfflineFileId.Value);
		}

		return result;
	}

	/// <summary>
	/// Returns true as soon as any document's name already exists in the trash directory that
	/// UnDeleteDirectory returns for the target, provided the user has delete rights on both
	/// directories. Only documents returned by GetUserReads are checked.
	/// </summary>
	public bool CheckConflictDocument(long[] ids, User user, long? toDirectoryId)
	{
		ArgumentNullException.ThrowIfNull(user);

		var userReads = _documentRepository.GetUserReads(user.Id, ids.Distinct());
		foreach (var docInfo in userReads)
		{
			var fileInfo = _fileService.GetFileInfo(docInfo.FileId);
			// Once resolved for the first document, the target is reused for every later document,
			// because ??= keeps a non-null value.
			toDirectoryId ??= fileInfo.DirectoryId;
			// Если хранилище нет выбираем первый каталог из сохраненного списка
			toDirectoryId ??= _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
			{
				User = user,
			}).FirstOrDefault()?.Id;
			if (toDirectoryId != null)
			{
				if (toDirectoryId == docInfo.DirectoryId)
				{
					// Moving a document into the directory it already sits in is rejected as
					// BadRequest.
					throw new ApiException(ApiStatusCode.BadRequest, $"Can not move to self {docInfo.DirectoryId}");
				}
				var trashDirectory = _directoryService.UnDeleteDirectory(user, toDirectoryId.Value);
				if (trashDirectory is not null && _directoryService.HasRightsToDirectory(trashDirectory, user, AccessType.Delete)
					&& _directoryService.HasRightsToDirectory(toDirectoryId.Value, user, AccessType.Delete)
					&& _documentRepository.IsExistsInDirectory(trashDirectory.Id, docInfo.Name))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Whole mode is a restore with no target: each document goes back to its own original
	/// location. The method throws NotApplicable if the user is null or blocked, if any id is not
	/// found, or if a global-trash document is unavailable to the user.
	/// </summary>
	public bool MoveDocument(long[] ids, User user, long? toDirectoryId, UserActionType userActionType = UserActionType.MoveDocument)
	{
		var whole = userActionType == UserActionType.RestoreDocument && toDirectoryId is null;

		var documents = _documentRepository.GetShort(ids.ToList());
		if (user == null || user.IsAccessBlocked
			|| ids.Except(documents.Select(x => x.Id)).Any()
			|| GetGlobalTrashDocumentIdsUnavailableToUser(user, documents).Count > 0)
		{
			throw new ApiException(ApiStatusCode.NotApplicable, "User does not have access rights to restore documents");
		}

		if (userActionType == UserActionType.RestoreDocument)
		{
			if (toDirectoryId is not null)
			{
				toDirectoryId = ChangeRestoreDirectory(toDirectoryId.Value, user);
			}
		}

		// Rights are checked only for non-label documents; labels are kept regardless.
		var hasRightIds = HasRightsToDocuments(user, AccessType.Delete, documents.Where(x => x.Type.IsNotLabel()).Select(x => x.Id).ToList());
		documents = documents.Where(x => hasRightIds.Contains(x.Id) || x.Type.IsLabel()).ToList();

		var result = false;
		var history = new List<UserActionData>();
		var requestedDirectoryId = toDirectoryId;
		try
		{
			foreach (var docInfo in documents)
			{
				// The ??= fallbacks below overwrite toDirectoryId, so each document starts again
				// from the requested value.
				toDirectoryId = requestedDirectoryId;
				var docName = docInfo.Name;
				docInfo.Hash = string.Empty;
				switch (docInfo.Type)
				{
					case DocumentType.EntityText:
					case DocumentType.Common:
						var fileInfo = _fileService.GetFileInfo(docInfo.FileId);
						if (whole)
						{
							toDirectoryId = ChangeRestoreDirectory(fileInfo.DirectoryId!.Value, user);
						}

						// Delete action types skip EnsureFileOperationAllowed.
						var actionFlag = userActionType != UserActionType.DeleteDocument
							&& userActionType != UserActionType.DeleteTrashDocument
							&& userActionType != UserActionType.DeleteGlobalTrashDocument;
						if (actionFlag)
						{
							EnsureFileOperationAllowed(docInfo, user?.ApiContext?.Module);
						}

						// Outside whole mode, a missing target is resolved for each document anew.
						toDirectoryId ??= fileInfo.DirectoryId;
						toDirectoryId ??= _directoryService.GetDirectory(DirectoryType.MyDocument, user)?.Id;
						if (toDirectoryId is not null && TryMoveDocument(docInfo, user, toDirectoryId.Value, whole, docName, history, userActionType, fileInfo))
						{
							result = true;
						}
						break;
					case DocumentType.EntityLabel:
					case DocumentType.Label:
						//Если это тег восстанавливаем родителя
						var parentId = whole
							? ChangeRestoreDirectory(docInfo.SourceDirectoryId ?? _directoryService.GetDirectory(DirectoryType.MyDocument, user)?.Id ?? 0, user)
							: toDirectoryId ?? docInfo.DirectoryId;
						if (TryMoveDocument(docInfo, user, parentId, whole, docName, history, userActionType))
						{
							result = true;
						}
						break;
				}
			}
		}
		catch (Exception) when (history.Count > 0)
		{
			try
			{
				_userActionService.Save(history);
			}
			catch (Exception saveEx)
			{
				_logger.LogError(saveEx, "Не удалось сохранить историю завершённых действий после ошибки операции");
			}
			throw;
		}

		_userActionService.Save(history);

		return result;
	}
}
