/*
 * Handles document edits (type, current version, name), subdirectory listing, content-based MIME
 * detection, document retrieval and content search, and access-right checks. Edits first confirm
 * Write rights through HasRightsToDocuments, then change the repository, then save a pair of
 * user-action records: one for the document and an additional copy for its directory. Retrieval
 * logs the request, narrows the requested ids by rights or directory availability, maps them
 * through the directory service and applies per-directory external-link settings. Rights checks
 * combine link items, ownership, explicit access rights and rights inherited from the containing
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.AccessRights;
using Storage.Server.Services.Impl.Encryption;
using Storage.Server.Services.Impl.Mappings;
using SyslogNet.Client.Serialization;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using System.Transactions;
using FileStorage.Core;
using FileStorage.Core.Helpers;
using FileStorage.Core.Helpers.Images;
using FileStorage.Core.Models;
using Microsoft.Extensions.Hosting;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService, IDisposable
    {
        /// <summary>
        /// If the document is missing or the user lacks Write rights, both cases throw access
        /// denied, so callers never get NotFound here. On success the document is re-read so the
        /// mapped result shows the new type.
        /// </summary>
        public DocumentDataModel ChangeType(long id, DocumentType type, User user)
        {
            var doc = _documentRepository.GetShort([id]).FirstOrDefault();
            if (doc != null && HasRightsToDocuments(user, AccessType.Write, [id]).Contains(id))
            {
                _documentRepository.ChangeType(id, type);
                doc = _documentRepository.GetShort([id]).FirstOrDefault();
            }
            else
            {
                throw new ApiException(ApiStatusCode.AccessDeniedException, "User does not have access rights");
            }

            // Reached only when the re-read after the type change finds no document.
            if (doc == null)
                return null;

            return doc.Map();
        }

        /// <summary>
        /// Checks run in a fixed order: existence first (NotFound), then Write rights (access
        /// denied), then whether fileId is among the document's versions (BadRequest). Only after
        /// all three pass is anything changed or logged.
        /// </summary>
        public DocumentDataModel ChangeVersion(long id, long fileId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var key = new List<long> { id };

            var doc = _documentRepository.GetShort(key).FirstOrDefault();

            if (doc == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");

            // HasRightsToDocuments returns the subset of ids the user may write; with a single id,
            // any result means this document.
            if (HasRightsToDocuments(user, AccessType.Write, key).FastAny())
            {
                if (_documentRepository.GetVersions(id).Any(x => x.FileId == fileId))
                {
                    // The log is built before doc.FileId is overwritten, so PrevFileId and
                    // OldValues keep the previous file id. Ids are stored as invariant-culture
                    // strings, e.g. 42 becomes "42".
                    var log =
                        new UserActionData()
                        {
                            Date = DateTime.UtcNow,
                            EntityType = EntityTypes.Document,
                            EntityId = doc.Id,
                            Type = UserActionType.ChangeDocumentVersion,
                            UserId = user.Id,
                            CustomerId = user.CustomerId,
                            Obj = new DocumentUserActionJson()
                            {
                                Context = user.ApiContext,
                                Document = doc,
                                PrevFileId = doc.FileId,
                                FileId = fileId,
                                NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                                {
                                    { UserActionJsonValueKeys.FileId, [fileId.ToString(CultureInfo.InvariantCulture)]}
                                },
                                OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                                {
                                    {UserActionJsonValueKeys.FileId, [doc.FileId.ToString(CultureInfo.InvariantCulture)]}
                                }
                            },
                        };

                    // The copy is marked additional and re-targeted at the containing directory,
                    // so the version change also appears in the directory's history.
                    var logDir = log.Clone();
                    logDir.EntityType = EntityTypes.Directory;
                    logDir.EntityId = doc.DirectoryId;
                    logDir.IsAdditional = true;

                    // Updates the in-memory record so the returned model points at the newly
                    // selected file.
                    doc.FileId = fileId;

                    _documentRepository.ChangeVersion(fileId, id);

                    var preview = _documentRepository.ChangePreviewFileId(fileId, id);
                    
                    //если превью оригинальной версии не было, то создадим превью для новой 
                    if (!preview.HasValue)
                    {
                        //публикуем таск для создания превью
                        PublishFilePreviewCreateMessage([doc.Id], user?.Id, EntityTypes.Document);
                    }

                    // Both records are saved in one call after the repository changes; if either
                    // change throws, nothing is logged.
                    _userActionService.Save([log, logDir]);
                }
                else
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Document {id} does not have this version {fileId}");
                }
            }
            else
            {
                throw new ApiException(ApiStatusCode.AccessDeniedException, $"Does not have access rights to document {id}");
            }

            return doc.Map();
        }

        /// <summary>
        /// Returns only the immediate children of the given directory. The owner filter comes from
        /// the request user and is null when there is no user.
        /// </summary>
        public List<DocumentDirectoryDataModel> GetSubDirectory(DocumentDirectoryRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
           
            if (!request.Id.HasValue)
                throw new ApiException(ApiStatusCode.BadRequest, "Request id can not be null");

            var req = new GetDocumentDirectory
            {
                Ids = [request.Id.Value],
                Type = request.Type,
                User = request.User,
                OwnerId = request.User?.Id,
                OnlyChildren = true,
            };

            // Each directory is mapped with the requesting user, so user-dependent fields are
            // filled for that user.
            return _documentDirectoryRepository.GetDirectories(req).Select(x => x.Map(request.User)).ToList();
        }

        /// <summary>
        /// Returns null for a null, non-seekable or empty stream. Detection rewinds to the start to
        /// read the signature, and the finally block puts the stream back where it was: a stream at
        /// position 100 is read from 0 and left at 100 again, so the caller can keep reading.
        /// </summary>
        private string DetectMimeType(Stream stream)
        {
            if (stream == null || !stream.CanSeek || stream.Length == 0)
            {
                return null;
            }

            var origPos = stream.Position;

            try
            {
                stream.Position = 0;

                var signature = FileSignatureDetector.Detect(stream);

                return string.IsNullOrEmpty(signature?.ContentType)
                    ? null
                    : signature.ContentType;
            }
            catch (Exception e) when (e is IOException
                                        or NotSupportedException
                                        or ObjectDisposedException)
            {
                // Only I/O, unsupported-operation and disposed-stream errors turn into a null
                // result; any other exception reaches the caller.
                _logger.LogWarning(e, "Не удалось определить тип файла по содержимому");
                return null;
            }
            finally
            {
                // CanSeek is checked again because a stream disposed during detection reports
                // false, and setting Position would then throw from the finally block.
                if (stream.CanSeek)
                {
                    stream.Position = origPos;
                }
            }
        }

        /// <summary>
        /// Rights are checked before the document is loaded, so a missing document the user has no
        /// rights on yields access denied rather than NotFound. After the module check from the API
        /// context, the new name is normalized and validated before the uniqueness test.
        /// </summary>
        public DocumentDataModel RenameDocument(long id, string name, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            
            var keys = new List<long> { id };

            var hasRights = HasRightsToDocuments(user, AccessType.Write, keys);

            if (!hasRights.FastAny())
            {
                throw new AccessDeniedException($"user {user.Id} does not have access right to share document");
            }

            var doc = _documentRepository.GetShort(keys).FirstOrDefault();

            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound);
            }

            EnsureFileOperationAllowed(doc, user?.ApiContext?.Module, true);

            // Separators are replaced before the forbidden-character and uniqueness checks, so the
            // name that is stored is the one that was checked.
            name = FileNameHelper.ReplacePathSeparators(name);
            FileNameHelper.EnsureNoForbiddenChars(name);
            if (_documentRepository.IsExistsInDirectory(doc.DirectoryId, name))
            {
                throw new ApiException(ApiStatusCode.NotUniqueTitle, $"File with name {name} already exists in directory {doc.DirectoryId}");
            }

            // Captured before the overwrite so the user action records both old and new names.
            var oldName = doc.Name;

            doc.Name = name;
            // The stored hash is cleared together with the name change.
            doc.Hash = null;

            _documentRepository.Save([doc], false);
            SaveRenameUserActions(id, name, user, oldName, doc);

            return doc.Map();
        }

        /// <summary>
        /// Writes a rename record for the document, holding the old name in Name and the new one in
        /// NewName, plus an additional copy aimed at the containing directory, saved together in
        /// one call.
        /// </summary>
        private void SaveRenameUserActions(long id, string name, User user, string oldName, DocumentInfo doc)
        {
            var log =
                new UserActionData()
                {
                    Date = DateTime.UtcNow,
                    EntityType = EntityTypes.Document,
                    EntityId = id,
                    Type = UserActionType.RenameDocument,
                    UserId = user.Id,
                    CustomerId = user.CustomerId,
                    Obj = new DocumentUserActionJson()
                    {
                        Name = oldName,
                        Context = user.ApiContext,
                        Document = doc,
                        CustomerId = user.CustomerId,
                        NewName = name

                    },
                };

            var logDir = log.Clone();
            logDir.EntityType = EntityTypes.Directory;
            logDir.EntityId = doc.DirectoryId;
            logDir.IsAdditional = true;

            _userActionService.Save([log, logDir]);
        }

        /// <summary>
        /// Any right on the directory (AccessType.None as the minimum) is enough to ask; without it
        /// the call throws. Unlike RenameDocument, the name is passed to the repository without
        /// normalization.
        /// </summary>
        public bool IsExistsInDirectory(long directoryId, string name, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (!_directoryService.HasRightsToDirectory(directoryId, user, AccessType.None))
            {
                throw new AccessDeniedException($"user {user.Id} does not have access right to directory {directoryId}");
            }

            return _documentRepository.IsExistsInDirectory(directoryId, name);
        }
        
        #region Search
    
        /// <summary>
        /// Получение документов
        /// </summary>
        public List<DocumentDataModel> GetDocuments(DocumentRequest request)
        {
            // Unless the call comes from a processing action, every request is logged, even one
            // with no ids; a missing user is logged as id -1.
            ArgumentNullException.ThrowIfNull(request);
        
            if (!request.IsProcessingAction)
            {
                _userActionService.Save([
                    new()
                    {
                        UserId = request.User?.Id ?? -1,
                        Type = UserActionType.GetDocuments,
                        EntityType = EntityTypes.Directory,
                        EntityId = request.DirectoryId,
                        Date = DateTime.UtcNow,
                        Obj = request,
                        Description = "Получение массива документов",
                    },
                ]);
            }
        
            // With no requested ids the result is empty and no repository lookups happen.
            if (!request.Ids.FastAny())
            {
                return [];
            }
        
            var ids = request.Ids;

            // Three modes: with NeedCheckRights each document's rights are checked with None as
            // the minimum; otherwise, with a user, only documents whose directory is in the user's
            // available directories survive; with no user the ids are used as given.
            if (request.NeedCheckRights)
            {
                ids = HasRightsToDocuments(request.User, AccessType.None, request.Ids);
            }
            else if (request.User != null)
            {
                var shortDocs = _documentRepository.GetShort(ids);
                var accessibleDirectoryIds = _directoryService.GetAvailableDirectoryIds(shortDocs.Select(x => x.DirectoryId));

                ids = shortDocs
                    .Where(x => accessibleDirectoryIds.Contains(x.DirectoryId))
                    .Select(x => x.Id)
                    .ToList();
            }

            // Read state is fetched for the current user, or for -1 when there is none.
            var docs = _documentRepository.GetUserReads(request.User?.Id ?? -1, ids);
            // A non-empty Like switches mapping to the search variant; otherwise the default
            // mapping is used.
            var models = _directoryService.MapDocumentDataModels(new MapDocumentRequest()
            {
                User = request.User,
                DocumentInfos = docs,
                Type = string.IsNullOrEmpty(request.Like) ? MapDocumentRequestType.Default : MapDocumentRequestType.Search
            });

            Filter(models);
            ApplyExternalLinksSettings(models, request.User);

            return models;
        }

        /// <summary>
        /// Gathers the distinct directory ids of the models plus their child directories from the
        /// hierarchy repository, then sets Path on each document whose directory id has an entry in
        /// hashPath.
        /// </summary>
        private void Filter(List<DocumentDataModel> docs)
        {
            // Lookup from directory id to the directory used to build the short parent path.
            var hashPath = new Dictionary<long, DocumentDirectoryDataModel>();

            var directories = docs.Select(x => x.DirectoryId).Distinct().ToList();

            if (directories.FastAny())
            {
                var ids = _directoryHierarchyRepository.GetChildren(directories);
                directories.AddRange(ids);
            }

            foreach (var doc in docs)
            {
                if (hashPath.TryGetValue(doc.DirectoryId, out var path))
                {
                    // Only Id, Name and Parent are copied into the short parent object.
                    doc.Path = new DirectoryShortParent()
                    {
                        Id = path.Id,
                        Name = path.Name,
                        Parent = path.Parent
                    };
                }
            }
        }

        /// <summary>
        /// Поиск документов
        /// </summary>
        public List<DocumentDataModel> SearchDocuments(DocumentRequest request)
        {
            // Returns just the items of the page that SearchDocumentsPage produces for the
            // request.
            return SearchDocumentsPage(request).Items.ToList();
        }

        /// <summary>
        /// Pages through the content search with a growing offset, collecting distinct document
        /// ids. It stops when a batch reports fewer source rows than batchSize or when the
        /// collected count has reached ContentMatchLimit; the limit is checked before each batch,
        /// so the final batch can push the count past it. Example with batchSize 100: SourceCount
        /// 100 moves the offset to 100, SourceCount 40 next time ends the loop. The request must
        /// carry a user.
        /// </summary>
        private List<long> ReadContentMatches(DocumentRequest request, int batchSize)
        {
            var fields = new List<SearchFieldCondition>(1)
            {
                new()
                {
                    Field = SearchField.Content,
                    Value = request.Contents,
                    AsPhrase = request.ExactMatch,
                },
            };

            var ids = new List<long>();
            var gatheredIds = new HashSet<long>();
            var offset = 0;

            while (ids.Count < ContentMatchLimit)
            {
                var batch = _searchDocumentService.Search(fields, request.User.Id, offset, batchSize);

                foreach (var doc in batch.Items)
                {
                    // Null items and ids already seen are skipped. Stopping depends on
                    // SourceCount, not on how many ids were added, so duplicates do not end paging
                    // early.
                    if (doc == null || !gatheredIds.Add(doc.Id))
                        continue;

                    ids.Add(doc.Id);
                }

                // A short batch means the search has no more rows past this offset.
                if (batch.SourceCount < batchSize)
                    break;

                offset += batchSize;
            }

            return ids;
        }

        /// <summary>
        ///     Добавляет настройки внешних ссылок
        /// </summary>
        /// <param name="documents"> документы </param>
        /// <param name="currentUser"> текущий пользователь </param>
        private void ApplyExternalLinksSettings(List<DocumentDataModel> documents, User currentUser)
        {
            // Settings for all distinct directories come from one call; documents whose directory
            // has no entry keep their current IsEnabledExternalLinks value.
            if (!documents.FastAny())
                return;

            var directoryIds = documents.Select(x => x.DirectoryId).Distinct().ToList();

            var directoriesData = _directoryService.GetExternalLinksSettings(directoryIds, currentUser);

            if (!directoriesData.FastAny())
                return;

            foreach (var document in documents)
            {
                if (directoriesData.TryGetValue(document.DirectoryId, out var directoryData))
                    document.IsEnabledExternalLinks = directoryData;
            }
        }
        #endregion
        
        #region CheckRightsDocuments
        
        /// <summary>
        /// Проверка прав на документы
        /// </summary>
        public bool HasRightDocument(string uid, DocumentInfo doc, AccessType type)
        {
            // An empty uid or a uid with no matching link gives false before any document check.
            if (string.IsNullOrEmpty(uid))
                return false;

            var link = _linkItemRepository.GetLink(uid, AccessType.None);
            if (link == null)
                return false;

            return HasRightDocument(link, doc, type);
        }

        /// <inheritdoc />
        public bool HasRightDocument(LinkItem contextLink, long docId, AccessType type)
        {
            // If no document has this id, null is passed on and the overload below throws
            // ArgumentNullException.
            var doc = GetDocuments([docId]).FirstOrDefault();
            
            return HasRightDocument(contextLink, doc, type);
        }

        /// <inheritdoc />
        public bool HasRightDocument(LinkItem contextLink, DocumentInfo doc, AccessType type)
        {
            ArgumentNullException.ThrowIfNull(contextLink);
            
            ArgumentNullException.ThrowIfNull(doc);

            // A Deny link refuses access before the entity type is looked at.
            if (contextLink.AccessType == AccessType.Deny)
                return false;

            var result = false;

            // A document link grants only for that exact document, by comparing its access type
            // with the requested one. A directory link grants when the document lies in that
            // directory or a child of it and the directory service confirms the right. Any other
            // entity type gives false.
            switch (contextLink.EntityType)
            {
                case EntityTypes.Document:
                {
                    if (contextLink.EntityId == doc.Id)
                    {
                        return contextLink.AccessType.HasRights(type);
                    }

                    break;
                }
                case EntityTypes.Directory:
                {
                    if ((contextLink.EntityId == doc.DirectoryId || _directoryService.IsChild(contextLink.EntityId, doc.DirectoryId)) &&
                        _directoryService.HasRightToDirectory(contextLink, doc.DirectoryId, type))
                    {
                        result = true;
                    }

                    break;
                }
            }

            return result;
        }

        /// <inheritdoc />
        public AccessType? GetMaxRightsDocuments(User user, long id, EntityTypes entityTypes)
        {
            // Starts from the explicit rights returned by the access-rights service, waiting on
            // the async call synchronously, and adds inherited rights by entity type. The result
            // is the highest Type among all entries, or null when there are none.
            ArgumentNullException.ThrowIfNull(user);

            var ids = new List<long>
            {
                id
            };

            var rights = _accessRightsService.GetRightsAsync(ids, user, entityTypes).Result;

            switch (entityTypes)
            {
                case EntityTypes.Document:

                    {
                        var docs = _documentRepository.GetShort(ids);
                        // Documents in a global trash that the user may not see lose any explicit
                        // right and are skipped below, so they add nothing to the result.
                        var globalTrashIds = GetGlobalTrashDocumentIdsUnavailableToUser(user, docs);
                        foreach (var hiddenTrashId in globalTrashIds)
                        {
                            rights.Remove(hiddenTrashId);
                        }

                        foreach (var doc in docs)
                        {
                            if (globalTrashIds.Contains(doc.Id))
                                continue;

                            // Ownership replaces any explicit entry with Full, whatever it was.
                            if (doc.OwnerId == user.Id)
                            {
                                rights[doc.Id] = new AccessRight()
                                {
                                    EntityType = entityTypes,
                                    HasAccess = true,
                                    Type = AccessType.Full,
                                    Id = doc.Id,
                                };
                            }
                            else if (_directoryService.HasRightsToDirectory(doc.DirectoryId, user, AccessType.None))
                            {
                                // Directory rights apply only when the user has at least some
                                // right on the containing directory.
                                var type = _directoryService.GetRightsToDirectory(doc.DirectoryId, user);
                                var right = new AccessRight()
                                {
                                    EntityType = entityTypes,
                                    HasAccess = true,
                                    Type = type,
                                    Id = doc.Id,
                                };

                                // TryAdd inserts when the document has no explicit entry;
                                // otherwise the directory-based entry replaces it only when its
                                // Type is higher.
                                if (!rights.TryAdd(doc.Id, right) && rights[doc.Id].Type < right.Type)
                                {
                                    rights[doc.Id] = right;
                                }
                            }
                        }

                        break;
                    }
                case EntityTypes.Directory:
                {
                    // For a directory the inherited right is merged the same way: added if absent,
                    // replacing only a lower explicit entry.
                    var type = _directoryService.GetRightsToDirectory(id, user);
                    var right = new AccessRight()
                    {
                        EntityType = entityTypes,
                        HasAccess = true,
                        Type = type,
                        Id = id
                    };

                    if (!rights.TryAdd(id, right) && rights[id].Type < right.Type)
                    {
                        rights[id] = right;
                    }

                    break;
                }
                case EntityTypes.Global:
                    break;
            }

            // Picks the entry with the greatest Type enum value and returns just that type.
            return rights.Select(x => x.Value).OrderByDescending(x => x.Type).FirstOrDefault()?.Type;
        }

        /// <inheritdoc />
        public List<long> HasRightsToDocuments(User user, AccessType type, List<long> ids)
        {
            // A null user gets an empty list; otherwise short records are loaded and the overload
            // taking document records decides, with only the ids returned.
            if (user == null)
                return new List<long>(0);

            return HasRightsToDocuments(user, type, _documentRepository.GetShort(ids)).Select(x => x.Id).ToList();
        }

        #endregion
    }
}
