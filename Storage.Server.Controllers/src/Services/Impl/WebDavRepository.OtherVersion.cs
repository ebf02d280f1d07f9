/*
 * Maps WebDAV operations (lookup, listing, download, upload, rename, copy, delete and directory
 * creation) onto the directory, document and user-action services. Slash-separated paths are
 * resolved segment by segment from the root: each segment is looked up as a directory under the
 * previous one, and only the last segment may name a document. GetLastElement does this walk for
 * Rename, Copy and Delete. Upload and download instead build a DocumentDirectoryRequest, and
 * GetFolderByName rewrites its RequestedPath and Like to reach the parent folder. The acting user
 * is always taken from a DavUserInfo, and most operations check the resolved directory against
 * GetAvailableDirectoryIds, giving null, false or an empty response when it is not available.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.EventDataModels;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentDirectory = Storage.Server.Dal.Files.Entities.DocumentDirectory;
using FileResult = Storage.Server.Services.Files.Entities.FileResult;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Репозиторий WebDav
    /// </summary>
    public sealed class WebDavRepository : IWebDavRepository
    {
        /// <summary>
        /// Used only to log unexpected download failures in GetFileData.
        /// </summary>
        private readonly ILogger _logger;

        private readonly IDirectoryService _directoryService;

        private readonly ILocalDocumentService _localDocumentService;

        private readonly IDocumentService _documentService;

        private readonly IUserActionService _userActionService;

        /// <summary>
        /// ctor
        /// </summary>
        public WebDavRepository(
            IDirectoryService directoryService,
            ILocalDocumentService localDocumentService,
            IDocumentService documentService,
            ILoggerFactory loggerFactory,
            IUserActionService userActionService)
        {
            _logger = loggerFactory.CreateLogger<WebDavRepository>();
            _directoryService = directoryService;
            _localDocumentService = localDocumentService;
            _documentService = documentService;
            _userActionService = userActionService;
        }


        /// <summary>
        /// Переиминовать документ
        /// </summary>
        /// <param name="pathFrom"></param>
        /// <param name="pathTo"></param>
        /// <param name="userInfo"></param>
        public WebDavFoundItem Rename(string pathFrom, string pathTo, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // Resolution goes through GetLastElement, so a missing or unavailable source comes
            // back with Found false and is returned to the caller unchanged.
            var element = GetLastElement(pathFrom, userInfo);
            if (!element.Found)
            {
                return element;
            }

            var directory = element.Directory;
            var document = element.Document;

            if (document != null)
            {
                // Only the last segment of pathTo is used, so "docs/new.txt" gives "new.txt" and
                // the document is renamed inside its current directory, not moved.
                var fileName = Path.GetFileName(pathTo);
                _documentService.RenameDocument(document.Id, fileName, user);
                // Updates the returned item so the caller sees the new name without another
                // lookup.
                document.Name = fileName;
            }
            else
            {
                // Directories created from a pattern carry a PatternId and are refused with
                // NotAcceptable.
                if (directory.PatternId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not delete directory {directory.Id}, because this is pattern directory");
                }

                // As for documents, only the last segment names the directory; element.Name keeps
                // the old name.
                var dirName = Path.GetFileName(pathTo);
                _directoryService.RenameDirectory(directory.Id, dirName, user);
            }
            return element;
        }

        /// <summary>
        /// Копировать
        /// </summary>
        /// <param name="pathFrom"></param>
        /// <param name="pathTo"></param>
        /// <param name="overwrite"></param>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        /// <exception cref="ApiException"></exception>
        public bool Copy(string pathFrom, string pathTo, bool overwrite, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;

            // The target is resolved first. If pathTo names an existing directory, Directory is
            // that directory; if its last segment is not a directory, Directory is its parent and
            // Name holds that segment, e.g. "docs/a.txt" gives Directory docs and Name "a.txt".
            var elementTo = GetLastElement(pathTo, userInfo);
            var directoryTo = elementTo.Directory;

            // IsDirectoryAvailable treats a null directory as available, so a target outside any
            // directory passes here and is then rejected by the null check below.
            if (!IsDirectoryAvailable(directoryTo))
            {
                return false;
            }

            if (directoryTo == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathTo);
            }

            // The rule applies only to directory copies: without overwrite it is ReplaceAsCopy,
            // with overwrite it is None.
            var rule = overwrite
                ? CopyRules.None
                : CopyRules.ReplaceAsCopy;

            var element = GetLastElement(pathFrom, userInfo);
            if (!element.Found)
            {
                return false;
            }

            var directoryFrom = element.Directory;
            if (element.Document != null)
            {
                // With overwrite, an existing target document is deleted without shredding before
                // the copy. The target is then resolved again so the item no longer holds the
                // deleted document.
                if (elementTo.Document != null && overwrite)
                {
                    _documentService.DeleteDocument(new[] { elementTo.Document.Id }, user, shredding: false);
                    elementTo = GetLastElement(pathTo, userInfo);
                    directoryTo = elementTo.Directory;
                    if (directoryTo == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathTo);
                    }
                }

                // The copy goes into directoryTo under the target's last-segment name.
                var request = new DocumentCopyRequest
                {
                    Ids = new List<long> { element.Document.Id },
                    DirectoryId = directoryTo.Id,
                    User = user,
                    Name = elementTo.Name
                };
                _localDocumentService.Copy(request);
                // A document copy returns true, as a directory copy does.
                return true;
            }

            if (directoryFrom == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathFrom);
            }

            // Only the source id and the target directory id are passed, so the directory is
            // copied into directoryTo and the last segment of pathTo is not sent.
            _directoryService.CopyDirectory(new List<long> { directoryFrom.Id }, directoryTo.Id, user, rule);
            
            return true;
        }

        /// <summary>
        /// Записать файл
        /// </summary>
        /// <param name="path"></param>
        /// <param name="userInfo"></param>
        /// <param name="stream"></param>
        public string WriteFileData(string path, IUserInfo userInfo, Stream stream)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // Rewinds the stream so the upload reads it from the start; a non-seekable stream is
            // read from its current position.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            // Like holds the file name only until GetFolderByName rewrites it to the parent folder
            // name, so fileName must be read first.
            var request = GetDocumentDirectoryRequest(path, user);
            var fileName = request.Like;
            // The MIME type is guessed from the file name and may be replaced by the stored
            // document's type below.
            var mimeType = FileMimeType.GetMimeType(fileName);
            // Looks up the parent folder by its name; e.g. "docs/q1/r.pdf" searches for folder
            // "q1" while the file name stays "r.pdf".
            var folder = GetFolderByName(request);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + path);
            }

            // An unavailable folder yields null rather than an exception.
            if (!_directoryService.GetAvailableDirectoryIds(new[] { folder.Id }).Contains(folder.Id))
            {
                return null;
            }

            // If a document with the same name exists in the folder, its id is passed to the
            // upload; a new name gives null.
            var documentId = _documentService.GetIdByName(folder.Id, fileName, user);
            var info = new DocumentUploadInfo
            {
                DocumentId = documentId,
                Directories = new[] { folder.Id }
            };

            // Size is read from stream.Length, so the stream has to report its length; OwnerId
            // requires a non-null user.
            var fileModel = new FileDataModel
            {
                AccessModifier = FileAccessModifier.Private,
                MimeType = mimeType,
                Name = fileName,
                Size = stream.Length,
                OwnerId = user.Id
            };

            // For an existing document, the stored description and MIME type win over the
            // extension-based guess.
            if (documentId.HasValue)
            {
                var document = _documentService.GetDocuments(new List<long> { documentId.Value }).FirstOrDefault();
                if (document != null)
                {
                    fileModel.Description = document.Description;
                    fileModel.MimeType = document.MimeType;
                }
            }

            var fileResult = new FileResult
            {
                Stream = stream,
                File = fileModel
            };

            // Upload returns a sequence; only its first item is used, and an empty result yields
            // null.
            var documentLocal = _localDocumentService.Upload(fileResult, user, info)
                                                .FirstOrDefault();
            if (documentLocal == null)
            {
                return null;
            }

            // The entity tag comes from the upload's Timestamp, or from its Date when Timestamp is
            // null. If GetEntityTag returns null, the quoted id is used instead, e.g. id 42 gives
            // "42" in quotes.
            var entityTag = WebDavServiceUtils.GetEntityTag(documentLocal.Timestamp ?? documentLocal.Date) ?? $"\"{documentLocal.Id}\"";
            return entityTag;
        }

        /// <summary>
        /// Удалить папку или файл
        /// </summary>
        /// <param name="path"></param>
        /// <param name="userInfo"></param>
        /// <exception cref="ApiException"></exception>
        public void Delete(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;

            var element = GetLastElement(path, userInfo);
            // An existing but unavailable directory ends the call silently without deleting
            // anything.
            if (element.Directory != null && !IsDirectoryAvailable(element.Directory))
            {
                return;
            }

            // GetLastElement only sets a document together with its directory. The id is looked up
            // again by name before the non-shredding delete.
            if (element.Document != null)
            {
                var fileName = element.Name;
                if (element.Directory == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + path);
                }

                var documentId = _documentService.GetIdByName(element.Directory.Id, fileName, user);
                if (documentId == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, "File not found " + path);
                }

                _documentService.DeleteDocument(new[] { documentId.Value }, user, shredding: false);
                return;
            }

            // Without a document, the path must name a directory. A missing file such as
            // "docs/nope.txt" resolves to Directory docs with Found false and is reported as
            // directory not found.
            if (!element.Found || element.Directory == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + path);
            }

            _documentService.DeleteDirectory(element.Directory, user, forAll: true);


        }

        /// <summary>
        /// Последний элемент с поиском введения в деревьо
        /// </summary>
        /// <param name="path"></param>
        /// <param name="userInfo"></param>
        public WebDavFoundItem GetLastElement(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // The item starts with Found false. It becomes true only when the last segment is an
            // existing directory, or a document id exists for it in the current directory.
            var davFoundItem = new WebDavFoundItem();
            var dirRequest = new DocumentDirectoryRequest
            {
                User = user
            };

            // dirRequest is used here only for parsing; the Like and RequestedPath it receives are
            // not read afterwards.
            var pathElements = GetPathElements(path, dirRequest);
            DocumentDirectory currentDirectory = null;
            string lastName = null;
            if (pathElements != null)
            {
                var length = pathElements.Length;
                // For "/a/b/c.txt" with directories a and b, segments a and b advance
                // currentDirectory, and then c.txt is searched for as a document in b.
                for (int index = 0, count = length; index < count; index++)
                {
                    var isLast = IsLast(length, index);
                    lastName = pathElements[index];

                    // Each segment is looked up under the previous directory with the user's id,
                    // starting from a null parent for the root.
                    var currentDir = _directoryService.GetExists(currentDirectory?.Id, lastName, user.Id);
                    if (currentDir != null)
                    {
                        currentDirectory = currentDir;
                        if (isLast)
                        {
                            davFoundItem.Name = lastName;
                            davFoundItem.Directory = currentDirectory;
                            davFoundItem.Found = true;
                        }

                        continue;
                    }

                    // A name that is not a directory only matters as the last segment; a missing
                    // intermediate segment ends the lookup with Found left false.
                    if (isLast)
                    {
                        // A single-segment path that names no directory skips this block and
                        // leaves the loop, returning its Name with a null Directory and Found
                        // false.
                        if (currentDirectory != null)
                        {
                            // Name and Directory are set even when no document has that name, so
                            // callers such as Copy get the parent directory and the new name of a
                            // target that does not exist yet.
                            var documentId = _documentService.GetIdByName(currentDirectory.Id, lastName, user);
                            davFoundItem.Name = lastName;
                            davFoundItem.Directory = currentDirectory;
                            if (documentId.HasValue)
                            {
                                var document = _documentService.GetDocuments(new List<long> { documentId.Value })
                                                               .FirstOrDefault();
                                // Found becomes true once an id exists, even if GetDocuments
                                // returns nothing and Document stays null.
                                davFoundItem.Document = document?.Map();
                                davFoundItem.Found = true;
                            }

                            // An unavailable parent hides the document: Found becomes false and
                            // Document is cleared, but Name and Directory stay set.
                            if (!IsDirectoryAvailable(davFoundItem.Directory))
                            {
                                davFoundItem.Found = false;
                                davFoundItem.Document = null;
                            }

                            return davFoundItem;
                        }
                    }
                    else
                    {
                        return davFoundItem;
                    }
                }
            }

            // This point is reached for an empty path, for a path whose last segment is a
            // directory, or for a single segment that is not a directory. An empty path leaves
            // Name and Directory null.
            davFoundItem.Name = lastName;
            davFoundItem.Directory = currentDirectory;
            // A null directory counts as available, so the root case keeps its values.
            if (!IsDirectoryAvailable(davFoundItem.Directory))
            {
                davFoundItem.Found = false;
                davFoundItem.Document = null;
            }

            return davFoundItem;
        }

        /// <summary>
        /// Null stands for the root and is always treated as available. Otherwise the directory is
        /// available only if the service returns its id among the available ids.
        /// </summary>
        private bool IsDirectoryAvailable(DocumentDirectory directory)
        {
            if (directory == null)
            {
                return true;
            }

            return _directoryService
                .GetAvailableDirectoryIds(new[] { directory.Id })
                .Contains(directory.Id);
        }

        /// <summary>
        /// Создать папки
        /// </summary>
        /// <param name="path"></param>
        /// <param name="userInfo"></param>
        /// <exception cref="ApiException"></exception>
        public WebDavResponseItem MkCol(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // The root itself cannot be created.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ApiException(ApiStatusCode.Conflict, "Can not create root directory for WebDAV");
            }

            var dirRequest = new DocumentDirectoryRequest
            {
                User = user
            };

            var pathElements = GetPathElements(path, dirRequest);
            if (!pathElements.FastAny())
            {
                throw new ApiException(ApiStatusCode.Conflict, "Invalid MKCOL path " + path);
            }

            // Every segment except the last must already exist, each looked up under the previous
            // one from the root, and only the last is created; e.g. "docs/reports/new" needs docs
            // and docs/reports and creates new inside docs/reports.
            DocumentDirectory parentDir = null;
            DocumentDirectory resultDir = null;
            if (pathElements != null)
            {
                var length = pathElements.Length;
                for (int index = 0, count = length; index < count; index++)
                {
                    var isLast = IsLast(length, index);
                    var currentDir = pathElements[index];
                    if (isLast)
                    {
                        // A single-segment path has no parent at the last step, so new top-level
                        // directories cannot be created here.
                        if (parentDir == null)
                        {
                            throw new ApiException(ApiStatusCode.Conflict, $"Parent directory for {currentDir} does`n exists");
                        }

                        // An unavailable parent yields null without creating anything.
                        if (!IsDirectoryAvailable(parentDir))
                        {
                            return null;
                        }

                        if (_directoryService.GetExists(parentDir.Id, currentDir, user.Id) != null)
                        {
                            throw new ApiException(ApiStatusCode.Conflict, $"Directory already exists {currentDir}; ParentId:{parentDir.Id}");
                        }

                        // The new directory is a user directory, authored and owned by the user,
                        // with its name also used as its description.
                        resultDir = _directoryService.AddDirectory(new DocumentDirectoryDto
                        {
                            AuthorId = user.Id,
                            OwnerId = user.Id,
                            CustomerId = user.CustomerId,
                            Description = currentDir,
                            Name = currentDir,
                            ParentId = parentDir.Id,
                            Type = DirectoryType.UserDirectory
                        });

                        // Records the creation against both the new directory and its parent.
                        SaveUserActions(user, resultDir, currentDir, parentDir);
                        parentDir = resultDir;
                        continue;
                    }

                    var exists = _directoryService.GetExists(parentDir?.Id, currentDir, user.Id);
                    if (exists != null)
                    {
                        parentDir = exists;
                    }
                    else
                    {
                        // A missing intermediate segment stops the whole call with Conflict.
                        throw new ApiException(ApiStatusCode.Conflict, "Parent directory " + pathElements[index] + " does`n exists");
                    }
                }
            }

            if (resultDir != null)
            {
                // The response echoes the requested path together with the new directory's name.
                return new WebDavResponseItem
                {
                    Name = resultDir.Name,
                    Path = path
                };
            }

            return null;
        }

        /// <summary>
        /// Saves two records of the same CreateDirectory action in one call. The main record is
        /// keyed to the new directory. A null user gives UserId -1 with no customer or context, and
        /// dirInfo and currentDirectory must not be null.
        /// </summary>
        private void SaveUserActions(User user, DocumentDirectory dirInfo, string name, DocumentDirectory currentDirectory)
        {
            var actions = new UserActionData
            {
                UserId = user?.Id ?? -1L,
                Type = UserActionType.CreateDirectory,
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.UserDirectory,
                EntityId = dirInfo.Id,
                Obj = new DirectoryUserActionJson
                {
                    Name = name,
                    DirectoryId = dirInfo.Id,
                    ParentId = currentDirectory.Id,
                    ParentName = currentDirectory.Name,
                    Context = user?.ApiContext
                },
                CustomerId = user?.CustomerId,
            };

            // The clone differs only in EntityId and IsAdditional, so the same action is also tied
            // to the parent directory's id.
            var addationaAction = actions.Clone();
            addationaAction.EntityId = currentDirectory.Id;
            addationaAction.IsAdditional = true;
            _userActionService.Save(new List<UserActionData> { actions, addationaAction });
        }

        /// <param name="path"></param>
        /// <param name="user"></param>
        /// <exception cref="ApiException"></exception>
        public WebDavResponseItem GetWebDavItem(string path, IUserInfo user)
        {
            // если пути нет, то в корень
            var userInfo = (user as DavUserInfo)?.User;
            // Unlike the other operations, a missing DavUserInfo user is rejected with BadRequest.
            if (userInfo == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "User can not be null");
            }

            // The response always carries the requested path; when nothing is found, the
            // directories and the document stay unset.
            var response = new WebDavResponseItem
            {
                Path = path
            };

            var dirRequest = new DocumentDirectoryRequest
            {
                User = userInfo
            };

            var pathElements = GetPathElements(path, dirRequest);
            DocumentDirectory currentDirectory = null;
            if (pathElements != null)
            {
                var length = pathElements.Length;
                for (int index = 0, count = length; index < count; index++)
                {
                    var isLast = IsLast(length, index);
                    string name = pathElements[index];

                    // Segments are resolved as in GetLastElement. Here, a missing segment that is
                    // not last leaves currentDirectory unchanged, and the walk goes on with the
                    // next segment.
                    var currentDir = _directoryService.GetExists(currentDirectory?.Id, name, userInfo.Id);

                    if (currentDir != null)
                    {
                        currentDirectory = currentDir;

                        if (isLast)
                        {
                            // An unavailable target directory returns the response with only the
                            // path.
                            if (!IsDirectoryAvailable(currentDirectory))
                            {
                                return response;
                            }

                            // For a directory, its tree is loaded with the directory as both Id
                            // and Current and mapped into the response.
                            var tree = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest
                            {
                                Id = currentDirectory.Id,
                                User = userInfo,
                                Current = currentDirectory
                            });

                            response.DocumentDirectories = MapCollections(tree);
                        }
                    }
                    else
                    {
                        if (isLast)
                        {
                            // A last segment that is not a directory is searched for as a document
                            // in the current directory. At the root, where there is no current
                            // directory, nothing is looked up.
                            if (currentDirectory != null)
                            {
                                if (!IsDirectoryAvailable(currentDirectory))
                                {
                                    return response;
                                }

                                // Like narrows the service query by name, and the filter then
                                // picks the document whose name matches exactly.
                                var document = _directoryService.GetDocuments(new DocumentDirectoryRequest { Current = currentDirectory, Id = currentDirectory.Id, User = userInfo, Like = name })
                               .Items.FirstOrDefault(f => f.Name == name);
                                if (document != null)
                                {
                                    response.Document = MapDocument(document);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // With no segments, the request carries only the user. The returned tree is
                // filtered in one call to the ids that GetAvailableDirectoryIds reports.
                var tree = _directoryService.GetDirectoryTree(dirRequest);
                var accessibleIds = _directoryService.GetAvailableDirectoryIds(tree.Select(x => x.Id));
                response.DocumentDirectories = MapCollections(tree.Where(x => accessibleIds.Contains(x.Id)).ToList());
            }
            return response;
        }



        /// <summary>
        /// Maps each tree node to an item whose Files are its documents and whose Children are its
        /// direct subdirectories. Children are mapped by MapDirecotory alone, so their own
        /// documents and subdirectories are not included. Files and Children stay null when the
        /// node has none.
        /// </summary>
        private static List<WebDavItemInfo> MapCollections(List<DocumentDirectoryDataModel> tree)
        {
            var returns = new List<WebDavItemInfo>();
            foreach (var item in tree)
            {
                var resultItem = MapDirecotory(item);
                if (item.Documents.FastAny())
                {
                    resultItem.Files = new List<WebDavItemInfo>();
                    foreach (var file in item.Documents)
                    {
                        resultItem.Files.Add(MapDocument(file));
                    }
                }

                if (item.Children.FastAny())
                {
                    resultItem.Children = new List<WebDavItemInfo>();
                    foreach (var child in item.Children)
                    {
                        resultItem.Children.Add(MapDirecotory(child));
                    }
                }

                returns.Add(resultItem);
            }

            return returns;
        }

        /// <summary>
        /// Both dates come from the directory's Timestamp, and a null size falls back to 8192.
        /// </summary>
        private static WebDavItemInfo MapDirecotory(DocumentDirectoryDataModel model)
        {
            return new WebDavItemInfo
            {
                CreationDate = model.Timestamp,
                LastModified = model.Timestamp,
                Name = model.Name,
                Size = model.Size ?? 8192
            };
        }

        /// <summary>
        /// CreationDate comes from the document's Date and LastModified from its Timestamp.
        /// </summary>
        private static WebDavItemInfo MapDocument(DocumentDataModel document)
        {
            return new WebDavItemInfo
            {
                CreationDate = document.Date,
                LastModified = document.Timestamp,
                Name = document.Name,
                ContentType = document.MimeType,
                Size = document.Size
            };
        }

        /// <summary>
        /// Получить файл
        /// </summary>
        /// <param name="path"></param>
        /// <param name="userInfo"></param>
        public IActionResult GetFileData(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;

            // Resolves the parent folder by name and picks the document by exact name. A missing
            // or unavailable file gives null, which is returned as is.
            var file = GetDocumentDataModel(path, user);
            if (file == null)
            {
                return null;
            }

            try
            {
                // The document id is passed as both Id and FileId, and CancellationToken.None
                // means the download is not tied to any cancellation.
                return _localDocumentService
                    .Download(new DocumentDownloadRequest
                    {
                        Id = file.Id,
                        FileId = file.Id,
                        CancellationToken = CancellationToken.None,
                        User = user
                    });
            }
            catch (ApiException)
            {
                // API exceptions are rethrown without logging; a bare throw keeps the original
                // stack trace.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged with the path, user id and message, then rethrown.
                _logger.LogError(e, "Ошибка WebDAV GET path:{Path};UserId:{UserId};Message:{Message}", path, user?.Id,  e.Message);
                throw;
            }

        }

        /// <summary>
        /// True only for the final index, e.g. length 3 and index 2.
        /// </summary>
        private static bool IsLast(int length, int i)
        {
            return length - 1 == i;
        }

        /// <summary>
        /// Trims outer slashes and splits on '/', so "/a/b/" gives ["a","b"] and "a//b" gives
        /// ["a","","b"]. As a side effect it sets Like to the last segment and RequestedPath to all
        /// segments on dirRequest. A null, blank or slash-only path returns null and leaves the
        /// request untouched.
        /// </summary>
        private static string[] GetPathElements(string path, DocumentDirectoryRequest dirRequest)
        {
            path = path?.Trim('/');
            string[] pathElements = null;
            string lastPathElement = null;
            if (!string.IsNullOrWhiteSpace(path))
            {
                pathElements = path.Split('/');
                if (pathElements.FastAny())
                {
                    lastPathElement = pathElements[pathElements.Length - 1];
                    if (lastPathElement != string.Empty)
                    {
                        dirRequest.Like = lastPathElement;
                        dirRequest.RequestedPath = pathElements.ToList();
                    }
                }
            }

            return pathElements;
        }

        /// <summary>
        /// The file name is taken from Like before GetFolderByName overwrites it. The document is
        /// then picked by exact name from the folder's Documents, and an unavailable or missing
        /// folder gives null.
        /// </summary>
        private DocumentDataModel GetFileInfo(DocumentDirectoryRequest dirRequest)
        {
            var fileName = dirRequest.Like;
            var dir = GetFolderByName(dirRequest);
            if (dir != null)
            {
                if (!_directoryService.GetAvailableDirectoryIds(new[] { dir.Id }).Contains(dir.Id))
                {
                    return null;
                }

                return dir.Documents.FirstOrDefault(f => f.Name == fileName);
            }

            return null;
        }

        /// <summary>
        /// Changes the request in place: List.Remove drops the first entry equal to the last
        /// segment (the file name), and Like becomes the new last entry, the parent folder name.
        /// For example, ["docs","q1","r.pdf"] becomes ["docs","q1"] with Like "q1". RequestedPath
        /// must be set, and the first tree returned for that name is used, or null when there is
        /// none.
        /// </summary>
        private DocumentDirectoryDataModel GetFolderByName(DocumentDirectoryRequest dirRequest)
        {
            var lastName = dirRequest.RequestedPath.LastOrDefault();
            dirRequest.RequestedPath.Remove(lastName);
            dirRequest.Like = dirRequest.RequestedPath.LastOrDefault();
            
            var tree = _directoryService.GetDirectoryTreeByName(dirRequest);
            return tree.FirstOrDefault();
        }

        private DocumentDataModel GetDocumentDataModel(string path, User user)
        {
            // Builds the request from the path and resolves the file through the folder lookup.
            var dirRequest = GetDocumentDirectoryRequest(path, user);
            return GetFileInfo(dirRequest);
        }

        /// <summary>
        /// Получить запрос на документы
        /// </summary>
        /// <param name="path"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        private static DocumentDirectoryRequest GetDocumentDirectoryRequest(string path, User user)
        {
            // Parses the path as GetPathElements does but returns the request. For an empty path,
            // the request holds only the user, with Like and RequestedPath unset.
            var dirRequest = new DocumentDirectoryRequest
            {
                User = user
            };

            path = path?.Trim('/');
            string[] pathElements = null;
            string lastPathElement = null;
            if (!string.IsNullOrWhiteSpace(path))
            {
                pathElements = path.Split('/');
                if (pathElements.FastAny())
                {
                    lastPathElement = pathElements[pathElements.Length - 1];
                    if (lastPathElement != string.Empty)
                    {
                        dirRequest.Like = lastPathElement;
                        dirRequest.RequestedPath = pathElements.ToList();
                    }
                }
            }

            return dirRequest;
        }
    }
}
