/*
 * Records unshare history, publishes access-change events, and uploads files into document
 * directories. Upload checks the target directory's type and the caller's rights, then either
 * reuses a same-named document or saves a new file and document through SaveFile and SaveDocument.
 * It then grants the MyDocuments role where the directory needs it and writes upload history. Any
 * failure after a file row is created removes that file and rethrows. PublishDocumentAccessChanges
 * expands directories to their documents and emits one message per user and document the user
 * cannot write to.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;
using Service.Registry;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Dal.Auth.Entities;
using System.Diagnostics;
using Storage.Server.Services.AccessRights;
using Storage.Server.Common.Extensions;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Сервис документов.
/// </summary>
public sealed partial class DocumentService : IDocumentService, IDisposable
{
	/// <summary>
	/// Создает детализированные записи истории на удаление шары вместо общей записи UnshareEntity.
	/// </summary>
	private void SaveUnShareUserActions(ShareEntityRequest request, List<long> ids, User user, List<UserActionEntity> roles, List<UserActionEntity> users)
	{
		// Stays null for entity types other than Document and Directory, which leaves the action
		// list empty.
		Dictionary<long, UserActionEntity> dictionary = null;
		UserActionType type = UserActionType.Unknown;
		// Maps each shared entity id to its parent directory id; a null or missing parent means no
		// extra directory record is written.
		Dictionary<long, long?> directoryParents = new Dictionary<long, long?>(0);
		switch (request.EntityType)
		{
		case EntityTypes.Document:
		{
			type = UserActionType.UnEntityShareDocument;
			// Every id in ids must come back here, because the loop below indexes the dictionary
			// by each id and a missing key throws.
			List<DocumentInfo> shortInfoDocuments = _documentRepository.GetShort(ids);
			// Keyed by entity id so that each history record carries only its own entity, not the
			// whole batch.
			dictionary = shortInfoDocuments.Select((DocumentInfo x) => new UserActionEntity(request.EntityType)
			{
				Id = x.Id,
				Name = x.Name
			}).ToDictionary((UserActionEntity x) => x.Id);
			// For documents the parent is the containing directory, widened to long? to share the
			// dictionary type with the directory branch.
			directoryParents = shortInfoDocuments.Select((DocumentInfo x) => new
			{
				Id = x.Id,
				ParentId = x.DirectoryId
			}).ToDictionary(x => x.Id, x => (long?)x.ParentId);
			break;
		}
		case EntityTypes.Directory:
		{
			type = UserActionType.UnEntityShareDirectory;
			List<DocumentDirectory> shortInfoDirectories = _documentDirectoryRepository.GetByIds(ids);
			dictionary = shortInfoDirectories.Select((DocumentDirectory x) => new UserActionEntity(request.EntityType)
			{
				Id = x.Id,
				Name = x.Name
			}).ToDictionary((UserActionEntity x) => x.Id);
			// A directory's ParentId is already nullable, so root directories get no parent
			// record.
			directoryParents = shortInfoDirectories.Select((DocumentDirectory x) => new
			{
				Id = x.Id,
				ParentId = x.ParentId
			}).ToDictionary(x => x.Id, x => x.ParentId);
			break;
		}
		}
		List<UserActionData> actions = new List<UserActionData>();
		if (dictionary != null)
		{
			foreach (long id in ids)
			{
				// Each id gets its own record, with the same roles and users lists, instead of one
				// combined record for the whole request.
				UserActionData action = new UserActionData
				{
					UserId = user.Id,
					Type = type,
					EntityType = request.EntityType,
					EntityId = id,
					Date = DateTime.UtcNow,
					CustomerId = user.CustomerId,
					Obj = new EntityShareUserActionJson
					{
						Context = request.ApiContext,
						Entities = new List<UserActionEntity> { dictionary[id] },
						Roles = roles,
						Users = users
					}
				};
				actions.Add(action);
				// Skips the parent record when the entity's parent is unknown or null.
				if (!directoryParents.TryGetValue(id, out var parentId) || !parentId.HasValue)
				{
					continue;
				}
				// Copies the record onto the parent directory, marked as additional, so the
				// unshare also appears in that directory's history.
				UserActionData parentAction = action.Clone();
				parentAction.EntityType = EntityTypes.Directory;
				parentAction.EntityId = parentId.Value;
				parentAction.IsAdditional = true;
				actions.Add(parentAction);
			}
		}
		// Saves all records in one call; for two documents in directory 9 this is four records,
		// with two of them flagged additional on directory 9.
		_userActionService.Save(actions);
	}

	/// <summary>
	/// Turns direct user ids and role ids into one list of distinct, positive user ids, expanding
	/// each role through its members.
	/// </summary>
	private List<long> GetAffectedUserIds(IEnumerable<long>? userIds, IEnumerable<long>? roleIds)
	{
		// Example: userIds [3, -1, 3] keeps [3, 3] here, and the final Distinct reduces it to [3].
		List<long> affectedUserIds = userIds?.Where((long x) => x > 0).ToList() ?? new List<long>();
		// Role ids that are zero or negative are dropped before the repository call, and
		// duplicates are removed.
		List<long> positiveRoleIds = roleIds?.Where((long x) => x > 0).Distinct().ToList();
		if (positiveRoleIds.FastAny())
		{
			affectedUserIds.AddRange(_roleRepository.GetUserIds(positiveRoleIds));
		}
		// Filters and deduplicates again because role membership can repeat users already listed
		// directly or across roles.
		return affectedUserIds.Where((long x) => x > 0).Distinct().ToList();
	}

	/// <summary>
	/// Публикует минимальные события перезагрузки при изменении ACL документов или директорий.
	/// </summary>
	/// <param name="entityType">Тип изменяемой записи: документ или директория.</param>
	/// <param name="entityIds">Идентификаторы документов или директорий, ACL которых был изменен.</param>
	/// <param name="userIds">Все пользователи, чьи прямые права или членства в ролях были изменены.</param>
	/// <param name="changeType">Тип ACL-изменения, который передается в событии.</param>
	/// <param name="correlationId">Идентификатор текущей операции. Необходим для сопоставления пачки событий одного результата.</param>
	/// <remarks>
	/// Метод подготавливает отдельное событие для каждой пары документ-пользователь, в которой пользователь не имеет доступа к документу.
	/// </remarks>
	private void PublishDocumentAccessChanges(EntityTypes entityType, IReadOnlyCollection<long> entityIds, IReadOnlyCollection<long> userIds, DocumentAccessChangeType changeType, string correlationId)
	{
		// Only documents and directories have document ACLs, and an empty entity or user set has
		// nothing to publish.
		if ((entityType != EntityTypes.Document && entityType != EntityTypes.Directory) || !entityIds.FastAny() || !userIds.FastAny())
		{
			return;
		}
		// Directory changes are expanded to their documents, because messages are always about
		// single documents.
		List<long> accessChangedDocumentIds = GetAccessChangedDocumentIds(entityType, entityIds);
		if (!accessChangedDocumentIds.FastAny())
		{
			return;
		}
		// Null entries from the repository are dropped, so ids with no matching user produce no
		// messages.
		List<User> users = (from x in _userRepository.GetByIds(userIds.ToList())
			where x != null
			select x).ToList();
		// All messages from one call share this id, so a caller without one still gets a single id
		// for the batch.
		if (string.IsNullOrWhiteSpace(correlationId))
		{
			correlationId = CreateAccessChangeCorrelationId();
		}
		foreach (User user in users)
		{
			// Rights are checked once per user for the whole document set, not once per document.
			HashSet<long> writableDocumentIds = HasRightsToDocuments(user, AccessType.Write, accessChangedDocumentIds).ToHashSet();
			foreach (long documentId in accessChangedDocumentIds)
			{
				// Only users who lost write access get a message; a user who can still write keeps
				// the session.
				if (writableDocumentIds.Contains(documentId))
				{
					continue;
				}
				DocumentAccessChangedMessage message = new DocumentAccessChangedMessage
				{
					DocumentId = documentId,
					UserId = user.Id,
					ChangeType = changeType,
					CorrelationId = correlationId
				};
				// A failed publish is logged and swallowed, so one broker error does not stop the
				// remaining messages or fail the ACL change.
				try
				{
					if (_logger.IsEnabled(LogLevel.Information))
					{
						_logger.LogInformation("Публикация события прерывания редакторской сессии. DocumentId={DocumentId}; UserId={UserId}; ChangeType={ChangeType}; CorrelationId={CorrelationId}", documentId, user.Id, changeType, correlationId);
					}
					_singleRmqBus.Publish(message);
				}
				catch (Exception exception)
				{
					_logger.LogError(exception, "Ошибка публикации события прерывания редакторской сессии. DocumentId={DocumentId}; UserId={UserId}; ChangeType={ChangeType}; CorrelationId={CorrelationId}", documentId, user.Id, changeType, correlationId);
				}
			}
		}
	}

	/// <summary>
	/// Prefers the current trace id so that events can be matched to the request trace, and
	/// otherwise uses a new GUID in "N" form (32 hex digits, no hyphens).
	/// </summary>
	private static string CreateAccessChangeCorrelationId()
	{
		string? text = Activity.Current?.TraceId.ToString();
		if (!string.IsNullOrWhiteSpace(text))
		{
			return text;
		}
		return Guid.NewGuid().ToString("N");
	}

	/// <summary>
	/// Returns distinct positive document ids: the given ids for documents, or the documents of
	/// each directory for directories.
	/// </summary>
	private List<long> GetAccessChangedDocumentIds(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
	{
		if (entityType == EntityTypes.Document)
		{
			// Example: [4, 4, -2] for documents gives [4].
			return entityIds.Where((long x) => x > 0).Distinct().ToList();
		}
		List<long> list = new List<long>();
		foreach (long item in entityIds.Where((long x) => x > 0).Distinct())
		{
			// Calls the repository once per directory, so cost grows with the number of
			// directories.
			list.AddRange(from x in _documentRepository.GetShort(item)
				select x.Id);
		}
		// A document returned for more than one directory is kept once.
		return list.Distinct().ToList();
	}

	/// <summary>
	/// Возвращает общие директории.
	/// </summary>
	/// <param name="user">Пользователь.</param>
	/// <returns>Директории.</returns>
	public AccessRightResponse GetDirectoryShares(User user)
	{
		// Delegates to the access rights service and only fixes the entity type to Directory.
		return _accessRightsService.GetShared(user, EntityTypes.Directory);
	}

	/// <summary>
	/// Возвращает общие документы.
	/// </summary>
	/// <param name="user">Пользователь.</param>
	/// <returns>Документы.</returns>
	public AccessRightResponse GetShares(User user)
	{
		// Same as GetDirectoryShares, but for documents.
		return _accessRightsService.GetShared(user, EntityTypes.Document);
	}

	/// <summary>
	/// Returns true or throws ApiException; it never returns false, so callers can use it as a
	/// guard.
	/// </summary>
	public bool CheckUploadRights(long directoryId, User? user, LinkItem? link)
	{
		// The directory must be in the available set before any user or link rights are
		// considered.
		if (!_directoryService.GetAvailableDirectoryIds(new long[1] { directoryId }).Contains(directoryId))
		{
			throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
		}
		// An anonymous caller with a link is judged only by the link.
		if (user == null && link != null)
		{
			if (CheckRightsByLink(directoryId, link))
			{
				return true;
			}
			throw new ApiException(ApiStatusCode.NotAcceptable, $"Please check your access rights for directory {directoryId}; Uid:{link.Uid}");
		}
		// Either Write or OnlyUpload on the directory is enough for a signed-in user.
		if (_directoryService.HasRightsToDirectory(directoryId, user, AccessType.Write) || _directoryService.HasRightsToDirectory(directoryId, user, AccessType.OnlyUpload))
		{
			return true;
		}
		// A signed-in user without direct rights may still upload through a link they present.
		if (link != null && CheckRightsByLink(directoryId, link))
		{
			return true;
		}
		throw new ApiException(ApiStatusCode.NotAcceptable, $"Please check your access rights for directory {directoryId}");
	}

	/// <summary>
	/// Repeats only the availability check from CheckUploadRights; Upload calls it after SaveFile
	/// so that a failure goes through the cleanup in the catch block.
	/// </summary>
	private void EnsureMyDocumentsPermission(long directoryId)
	{
		if (!_directoryService.GetAvailableDirectoryIds(new long[1] { directoryId }).Contains(directoryId))
		{
			throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
		}
	}

	/// <summary>
	/// Returns false rather than throwing, leaving the error to CheckUploadRights.
	/// </summary>
	private bool CheckRightsByLink(long directoryId, LinkItem link)
	{
		switch (link.EntityType)
		{
		// For a document link the rights are taken from the linked document, and directoryId must
		// be that document's directory.
		case EntityTypes.Document:
		{
			DocumentInfo documentInfo = GetDocuments(new List<long> { link.EntityId }).FirstOrDefault();
			if (documentInfo?.DirectoryId == directoryId && (HasRightDocument(link, documentInfo, AccessType.Write) || HasRightDocument(link, documentInfo, AccessType.OnlyUpload)))
			{
				return true;
			}
			break;
		}
		case EntityTypes.Directory:
			// For a directory link, rights are checked for the target directory against the link,
			// accepting Write or OnlyUpload.
			if (_directoryService.HasRightToDirectory(link, directoryId, AccessType.Write) || _directoryService.HasRightToDirectory(link, directoryId, AccessType.OnlyUpload))
			{
				return true;
			}
			break;
		}
		return false;
	}

	/// <summary>
	/// Загружает файл в директорию.
	/// </summary>
	/// <param name="request">Параметры метода.</param>
	public void Upload(UploadDocumentRequest request)
	{
		ArgumentNullException.ThrowIfNull(request, "request");
		long directoryId = request.DirectoryId;
		User user = request.User;
		long? documentId = request.DocumentId;
		// Files are public unless the request names specific roles or users.
		FileAccessModifier modifier = FileAccessModifier.Public;
		long[] roleIds = request.RoleIds;
		long[] userIds = request.UserIds;
		if (roleIds.FastAny() || userIds.FastAny())
		{
			modifier = FileAccessModifier.Private;
		}
		DocumentDirectoryDataModel directory = _directoryService.GetDirectory(directoryId);
		if (directory == null)
		{
			throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {directoryId}");
		}
		// These directory types cannot receive uploads; any other type continues.
		switch (directory.Type)
		{
		case DirectoryType.Unknown:
		case DirectoryType.Trash:
		case DirectoryType.Library:
		case DirectoryType.SearchSavedPartition:
		case DirectoryType.History:
		case DirectoryType.ExternalMessengers:
		case DirectoryType.Applications:
			throw new ApiException(ApiStatusCode.BadRequest, $"Can not upload document to directory type {directory.Type} id:{directoryId}");
		}
		FileEntity fileEntity = null;
		DocumentInfo skippedDocument = null;
		DocumentInfo savedDocInfo = null;
		FileResult result = request.File;
		// Without an explicit document id, a document with the same file name in the directory is
		// treated as the target, so a repeated upload takes the existing-document path.
		if (!documentId.HasValue)
		{
			documentId = _documentRepository.GetIdByName(directoryId, result.File.Name);
		}
		FileUploadChecks checks = request.Checks;
		int num;
		// num is 1 only for an OnlyUpload link and controls whether the nested directory limit is
		// ignored for this upload.
		if (request.AccessByLink != null)
		{
			AccessType accessType = request.AccessByLink!.AccessType;
			num = ((accessType == AccessType.OnlyUpload) ? 1 : 0);
		}
		else
		{
			num = 0;
		}
		if (num != 0)
		{
			checks |= FileUploadChecks.IgnoreNestedDirectoryLimit;
		}
		try
		{
			DocumentDataModel documentDataModel = null;
			long userId;
			if (documentId.HasValue)
			{
				// flag becomes true when the user can write to the document itself, or else when
				// upload rights on its directory pass.
				bool flag = false;
				if (user != null)
				{
					flag = HasRightsToDocuments(user, AccessType.Write, new List<long> { documentId.Value }).FastAny();
				}
				skippedDocument = _documentRepository.GetShort(new List<long> { documentId!.Value }).FirstOrDefault();
				// Rights are checked on the document's own directory when it is known, otherwise
				// on the requested one.
				if (!flag && CheckUploadRights(skippedDocument?.DirectoryId ?? directoryId, user, request.AccessByLink))
				{
					flag = true;
				}
				if (!flag)
				{
					throw new ApiException(ApiStatusCode.NotAcceptable, $"Please check your access rights for directory {directoryId} or document {documentId}");
				}
				if (skippedDocument == null)
				{
					throw new ApiException(ApiStatusCode.NotFound, $"Document not found {documentId}");
				}
				// From here the document's real directory replaces the requested one for saving
				// and copy naming.
				directoryId = skippedDocument!.DirectoryId;
				// Rules other than these two add nothing to Result, which leaves documentDataModel
				// null and skips the MyDocuments role step.
				switch (request.Rules)
				{
				case CopyRules.ContinueWithoutChange:
					// Keeps the existing document record and passes the new content to SaveExists.
					SaveExists(result, user, request.Device, skippedDocument, checks, request.ApiContext);
					(documentDataModel = skippedDocument.Map()).AccessType = AccessType.Write;
					request.Result.Add(documentDataModel);
					break;
				case CopyRules.Copy:
					// The copy gets a new name from GetCopyName for this directory, so the
					// existing document is left as it is.
					result.File.Name = GetCopyName(result.File.Name, directoryId);
					fileEntity = SaveFile(result, modifier, user!, request.Device, directoryId, checks, request.ApiContext);
					EnsureMyDocumentsPermission(directoryId);
					(documentDataModel = SaveDocument(fileEntity, directoryId, user!, request.Device, roleIds, userIds, request.ApiContext?.Module ?? user?.ApiContext?.Module).Map()).AccessType = AccessType.Write;
					request.Result.Add(documentDataModel);
					break;
				}
			}
			else
			{
				// Its result is not needed because it throws when rights are missing.
				CheckUploadRights(directoryId, user, request.AccessByLink);
				fileEntity = SaveFile(result, modifier, user!, request.Device, directoryId, checks, request.ApiContext);
				EnsureMyDocumentsPermission(directoryId);
				(documentDataModel = (savedDocInfo = SaveDocument(fileEntity, directoryId, user!, request.Device, roleIds, userIds, request.ApiContext?.Module ?? user?.ApiContext?.Module)).Map()).AccessType = AccessType.Write;
				request.Result.Add(documentDataModel);
			}
			// Documents uploaded into a MyDocuments directory get the customer's MyDocuments role
			// added with AccessType.None, granted on behalf of the directory owner.
			if (directory.Type == DirectoryType.MyDocuments && documentDataModel != null)
			{
				Role? role = _roleService.GetByCustomerId(directory.CustomerId, RoleType.MyDocuments).FirstOrDefault();
				if (role != null)
				{
					_accessRightsService.AddRoles(new List<long> { documentDataModel.Id }, new List<long> { role.Id }, EntityTypes.Document, AccessType.None, directory.OwnerId);
				}
			}
			// Example: a user with id 15 gives 15; no user but a link with id 42 gives -42;
			// neither gives -1.
			userId = user?.Id ?? (-1);
			if (user == null && request.AccessByLink != null)
			{
				userId = -request.AccessByLink!.Id;
			}
			SaveUploadUserActions(request, userId, documentId, user, fileEntity, savedDocInfo, skippedDocument, directory);
		}
		catch (Exception ex)
		{
			// Removes the file created earlier in this call, so a failed document save or rights
			// check leaves no unused file; the original exception is then rethrown.
			if (fileEntity != null)
			{
				DeleteUnlinkedCandidateFile(fileEntity!.Id, ex);
			}
			throw;
		}
	}

	/// <summary>
	/// Writes two records, one for the document and an additional copy for the requested directory,
	/// unless the request asks to skip history.
	/// </summary>
	private void SaveUploadUserActions(UploadDocumentRequest request, long userId, long? documentId, User? user, FileEntity fileInfo, DocumentInfo doc, DocumentInfo skippedDocument, DocumentDirectoryDataModel directory)
	{
		if (!request.SkipSaveAction)
		{
			UserActionData uploadAction = new UserActionData
			{
				UserId = userId,
				Type = UserActionType.UploadFile,
				EntityType = EntityTypes.Document,
				EntityId = (documentId ?? request.Result?.FirstOrDefault()?.Id),
				CustomerId = user?.CustomerId,
				Date = DateTime.UtcNow,
				Obj = new UploadDocumentUserActionJson
				{
					Request = new
					{
						request.AccessByLink,
						user,
						request.Result,
						request.RoleIds,
						request.DocumentId,
						request.DirectoryId,
						request.Rules,
						request.UserIds
					},
					FileId = fileInfo?.Id,
					ExitstFileId = documentId,
					Document = (doc ?? skippedDocument),
					DirectoryId = request.DirectoryId,
					DirectoryName = directory.Name,
					Context = request.ApiContext
				}
			};
			UserActionData directoryAction = uploadAction.Clone();
			directoryAction.EntityType = EntityTypes.Directory;
			// Uses the requested directory id even when Upload switched to the existing document's
			// directory.
			directoryAction.EntityId = request.DirectoryId;
			directoryAction.IsAdditional = true;
			_userActionService.Save(new List<UserActionData>(2) { uploadAction, directoryAction });
		}
	}

	/// <summary>
	/// Saves new document.
	/// </summary>
	/// <param name="fileInfo">Информация о файле.</param>
	/// <param name="directoryId">Идентификатор директории, в которую сохраняется документ.</param>
	/// <param name="user">Пользователь, который сохраняет документ.</param>
	/// <param name="device">Устройство.</param>
	/// <param name="roleIds">Роли которые имеют доступ к документу.</param>
	/// <param name="userIds">Пользователи которые имеют доступ к документу.</param>
	/// <param name="module">Модуль.</param>
	/// <returns>Документ.</returns>
	public DocumentInfo SaveDocument(FileEntity fileInfo, long directoryId, User user, Device device, long[] roleIds, long[] userIds, Modules? module = null)
	{
		ArgumentNullException.ThrowIfNull(fileInfo, "fileInfo");
		DocumentDirectoryDataModel directory = _directoryService.GetDirectory(directoryId);
		// Owner resolution: user id, else the directory owner, and a device overrides both when
		// there is no user; example: no user, owner 10, device 7 gives -7.
		long num = user?.Id ?? (-1);
		if (num < 0 && directory.OwnerId.HasValue)
		{
			num = directory.OwnerId!.Value;
		}
		if (user == null && device != null)
		{
			num = -device.Id;
		}
		DocumentInfo documentInfo = new DocumentInfo
		{
			Name = fileInfo.Name,
			Description = fileInfo.Description,
			Date = DateTime.UtcNow,
			DirectoryId = directoryId,
			MimeType = fileInfo.MimeType,
			OriginalMimeType = fileInfo.MimeType,
			FileId = fileInfo.Id,
			Status = 1,
			OwnerId = num,
			Size = fileInfo.Size
		};
		// Saves the document with Write access for the given roles and users and notifies
		// according to the directory's setting; only the first saved document is used.
		DocumentInfo documentInfo2 = Save(new SaveDocumentInfoRequest
		{
			AccessType = AccessType.Write,
			RoleIds = ((roleIds != null) ? roleIds.ToList() : null),
			UserIds = ((userIds != null) ? userIds.ToList() : null),
			Documents = new List<DocumentInfo> { documentInfo },
			Directory = directory,
			User = user,
			AccessModifier = (FileAccessModifier)fileInfo.AccessModifier,
			Notify = directory.SendNotification,
			IsSkipConvert = false
		}).FirstOrDefault();
		// An explicit module wins over the module from the user's context.
		Modules? scanModule = module ?? user?.ApiContext?.Module;
		// The scan is scheduled even if Save returned nothing, in which case the document id
		// passed is null.
		ScheduleUploadScan(fileInfo, directory, user, documentInfo2?.Id, scanModule);
		// A preview is requested only when the saved document does not already have a preview
		// file.
		if (documentInfo2 != null && !documentInfo2.PreviewFileId.HasValue)
		{
			PublishFilePreviewCreateMessage(new List<long> { documentInfo2.Id }, user?.Id, EntityTypes.Document);
		}
		return documentInfo2;
	}
}
