/*
 * Carries out WebDAV operations against the directory, document and user-action services for the
 * user taken from a DavUserInfo: rename, copy, write, delete, path lookup, collection creation,
 * listing and download. Paths are resolved in two ways. GetLastElement, MkCol and GetWebDavItem
 * walk the slash-separated segments from the root, one directory lookup per segment. WriteFileData
 * and GetFileData instead build a DocumentDirectoryRequest and find the parent folder by name
 * through GetFolderByName. Rename, Copy, WriteFileData and Delete report a missing path as an
 * ApiException with NotFound, MkCol reports a missing parent as Conflict, and the lookup and read
 * methods return an empty or null result instead. No state is kept between calls beyond the
 * injected services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Controllers;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using System.Net.Http;
using EntityTypes = Storage.Server.Contracts.EntityTypes;
using FileResult = Storage.Server.Services.Files.Entities.FileResult;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Models;
using ApiStatusCode = Storage.Server.Common.Consts.ApiStatusCode;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Репозитории для сервиса WebDav
    /// </summary>
    public sealed class WebDavRepository : IWebDavRepository
    {
        /// <summary>
        /// Логгер
        /// </summary>
        private readonly ILogger _logger;

        private readonly IDirectoryService _directoryService;

        private readonly ILocalDocumentService _localDocumentService;

        private readonly IDocumentService _documentService;

        private readonly IUserActionService _userActionService;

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
        /// Only the last segment of pathTo is used as the new name, so the item stays in its
        /// parent; for example, a/b.txt to x/c.txt renames b.txt to c.txt inside a. A found
        /// document is handled first, and the returned item's Document.Name is updated to match.
        /// </summary>
        public WebDavFoundItem Rename(string pathFrom, string pathTo, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            var fInfo = GetLastElement(pathFrom, userInfo);
            var dirInfo = fInfo.Directory;
            var request = fInfo.Document;
            if (!fInfo.Found)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Path not found {pathFrom}");
            }
            if (request != null) //документ
            {
                var name = Path.GetFileName(pathTo);
                _documentService.RenameDocument(request.Id, name, user);
                request.Name = name;
                return fInfo;
            }
            // Directories with a PatternId are refused with NotAcceptable and never renamed.
            if (dirInfo.PatternId != null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not delete directory {dirInfo.Id}, because this is pattern directory");
            }
            var dirName = Path.GetFileName(pathTo);
            _directoryService.RenameDirectory(dirInfo.Id, dirName, user);
            return fInfo;
        }

        /// <summary>
        /// pathTo must resolve either to a directory or to a new name inside an existing one, in
        /// which case GetLastElement returns the parent as Directory and the last segment as Name.
        /// Returns false after copying a document and true after copying a directory.
        /// </summary>
        public bool Copy(string pathFrom, string pathTo, bool overwrite, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // The overwrite rule reaches only the directory copy; the document branch does not
            // pass it on.
            var rule = overwrite ? CopyRules.AllowOverwrite : CopyRules.SafeCopy;
            var hasExtension = Path.HasExtension(pathFrom);
            var dir = GetLastElement(pathTo, userInfo);
            if (dir.Directory == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {pathTo}");
            }

            var foundedFile = GetLastElement(pathFrom, userInfo);
            var dirInfo = foundedFile.Directory;
            var request = foundedFile.Document;
            if (request != null) //документ
            {
                // The copy is named after the last segment of pathTo, which is the target
                // directory's own name when pathTo is an existing directory.
                _localDocumentService.Copy(new DocumentCopyRequest
                {
                    Ids = new List<long> { request.Id },
                    DirectoryId = dir.Directory.Id,
                    User = user,
                    Name = dir.Name
                });
                return false;
            }

            // Reached only when pathFrom resolved to no document, so it must be a directory that
            // was Found.
            if (dirInfo == null || !foundedFile.Found)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {pathFrom}");
            }
            _directoryService.CopyDirectory(new List<long> { dirInfo.Id }, dir.Directory.Id, user, rule);
            return true;
        }

        /// <summary>
        /// Uploads the stream as the document named by the last path segment into the folder named
        /// by the segment before it. If that folder already holds a document of the same name, its
        /// id is reused. Returns the uploaded item's id as text, or null when Upload yields
        /// nothing.
        /// </summary>
        public string WriteFileData(string path, IUserInfo userInfo, Stream stream)
        {
            var user = (userInfo as DavUserInfo)?.User;
            // Rewinds a seekable stream so the upload starts at byte zero even if the caller has
            // already read from it.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            var request = GetDocumentDirectoryRequest(path, user);
            // Read before GetFolderByName, because that call overwrites Like with the folder name.
            var fileName = request.Like;
            var mimeType = FileMimeType.GetMimeType(fileName);
            var folder = GetFolderByName(request);
            if (folder == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {path}");
            }

            // Null when the folder has no document with this name; otherwise it becomes the
            // DocumentId of the upload.
            long? isFileId = _documentService.GetIdByName(folder.Id, fileName, user);
            var uploadInfo = new DocumentUploadInfo
            {
                DocumentId = isFileId,
                Directories = new[] { folder.Id }
            };

            // Size is taken from stream.Length, and the MIME type comes from the file name's
            // extension unless an existing document overrides it below.
            var fileDataModelIn = new FileDataModel
            {
                AccessModifier = FileAccessModifier.Public,
                MimeType = mimeType,
                Name = fileName,
                Size = stream.Length,
                OwnerId = user.Id
            };
            // For an existing document, its Description and stored MimeType replace the
            // extension-based values.
            if (isFileId != null)
            {
                var file = _documentService.GetDocuments(new List<long> { isFileId.Value }).FirstOrDefault();
                if (file != null)
                {
                    fileDataModelIn.Description = file.Description;
                    fileDataModelIn.MimeType = file.MimeType;
                }
            }
            // Only the first result returned by Upload is used.
            var result = _localDocumentService.Upload(new FileResult
            {
                Stream = stream,
                File = fileDataModelIn
            },
            user,
            uploadInfo,
            null).FirstOrDefault();

            if (result == null)
                return null;

            return result.Id.ToString();
        }

        /// <summary>
        /// A path with an extension, or one that resolved to a document, is deleted as a document
        /// that is looked up again by name in its directory. For example, a/missing.txt with an
        /// existing a fails with "File not found", not "Directory not found".
        /// </summary>
        public void Delete(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            var fInfo = GetLastElement(path, userInfo);
            if (Path.HasExtension(path) || fInfo.Document != null)
            {
                var name = fInfo.Name;
                if (fInfo.Directory == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {path}");
                }
                var isFileId = _documentService.GetIdByName(fInfo.Directory.Id, name, user);
                if (isFileId == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"File not found {path}");
                }
                _documentService.DeleteDocument(new[] { isFileId.Value }, user);
                return;
            }
            // Deleting a directory needs the last segment itself to be a found directory; a
            // missing last segment without an extension ends here as NotFound.
            if (fInfo.Directory == null || !fInfo.Found)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {path}");
            }
            _documentService.DeleteDirectory(fInfo.Directory, user);
        }

        /// <summary>
        /// Walks the segments from the root, looking each one up as a subdirectory of the previous
        /// one (null parent for the first). If the last segment is a directory, Found is set and
        /// Directory is that directory. If it is a document, Found is set, Directory is its parent
        /// and Document is mapped. If it is absent, Found is false while Name and the parent
        /// Directory are still set, which callers use as the target for new items. For example,
        /// a/b/c.txt with a and b present checks c.txt first as a directory under b, then as a
        /// document in b.
        /// </summary>
        public WebDavFoundItem GetLastElement(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;

            var fInfo = new WebDavFoundItem();

            var dirRequest = new DocumentDirectoryRequest { User = user };
            // Null for an empty or slash-only path, which falls through to a result with Name and
            // Directory null and Found false.
            var pats = GetPathElements(path, dirRequest);

            DocumentDirectory dir = null;
            string name = null;

            if (pats != null)
            {
                int length = pats.Length;

                for (int i = 0; i < length; i++)
                {
                    var isLast = IsLast(length, i);
                    name = pats[i];
                    // user must be non-null, because user.Id is read for every segment.
                    var directory = _directoryService.GetExists(dir?.Id, name, user.Id);
                    if (directory != null)
                    {
                        dir = directory;
                        if (isLast)
                        {
                            fInfo.Name = name;
                            fInfo.Directory = dir;
                            fInfo.Found = true;
                        }
                        continue;
                    }
                    // When a middle segment is missing, the lookup stops and nothing is reported
                    // as found.
                    if (isLast)
                    {
                        // A single-segment path that is not a top-level directory has no parent
                        // here and leaves the loop with Directory null.
                        if (dir != null)
                        {
                            var id = _documentService.GetIdByName(dir.Id, name, user);
                            fInfo.Name = name;
                            fInfo.Directory = dir;
                            if (id != null)
                            {
                                fInfo.Found = true;
                                // Found is set whenever the id lookup succeeds; Document can still
                                // be null if GetDocuments returns nothing for that id.
                                fInfo.Document = _documentService.GetDocuments(new List<long> { id.Value }).FirstOrDefault()?.Map();
                            }
                            return fInfo;
                        }
                    }
                    else
                    {
                        return fInfo;
                    }
                }
            }
            // Also reached after a found final directory, where it writes the same values again.
            fInfo.Name = name;
            fInfo.Directory = dir;
            return fInfo;
        }

        /// <summary>
        /// Creates the directory named by the last segment under the chain formed by the earlier
        /// segments, each of which must already exist or the call fails with Conflict. A
        /// single-segment or empty path creates nothing and returns null, because there is no
        /// parent to attach the new directory to.
        /// </summary>
        public WebDavResponseItem MkCol(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            var dirRequest = new DocumentDirectoryRequest { User = user };
            var pats = GetPathElements(path, dirRequest);

            DocumentDirectory dir = null;

            if (pats != null)
            {
                int length = pats.Length;

                for (int i = 0; i < length; i++)
                {
                    var isLast = IsLast(length, i);
                    var name = pats[i];
                    if (isLast)
                    {
                        if (dir != null)
                        {
                            // An existing sibling with the same name does not fail the call;
                            // GetCopyName supplies another name under the same parent.
                            var isExists = _directoryService.GetExists(dir?.Id, name, user.Id);
                            if (isExists != null)
                            {
                                name = _directoryService.GetCopyName(dir.Id, name);
                            }
                            var dirInfo = _directoryService.AddDirectory(new DocumentDirectoryDto
                            {
                                AuthorId = user.Id,
                                OwnerId = user.Id,
                                CustomerId = user.CustomerId,
                                Description = name,
                                Name = name,
                                ParentId = dir.Id,
                                Type = DirectoryType.Standart
                            });
                            // The log entries record the final name, which may have been replaced
                            // by GetCopyName.
                            SaveUserActions(user, dirInfo, name, dir);
                        }
                        continue;
                    }
                    var directory = _directoryService.GetExists(dir?.Id, name, user.Id);
                    if (directory != null)
                    {
                        dir = directory;
                        continue;
                    }

                    throw new ApiException(ApiStatusCode.Conflict, $"Parent directory {pats[i]} does`n exists");
                }
            }
            // dir still points to the parent here, so the returned Name is the parent's name,
            // paired with the requested path.
            if (dir != null)
            {
                return new WebDavResponseItem
                {
                    Name = dir.Name,
                    Path = path
                };
            }

            return null;
        }

        /// <summary>
        /// Records the creation as two EmptyNewDir entries saved in one call. The first is on the
        /// new directory; the second is a clone marked IsAdditional whose EntityId is the parent,
        /// so the event is attached to both directories.
        /// </summary>
        private void SaveUserActions(User user, DocumentDirectory dirInfo, string name, DocumentDirectory currentDirectory)
        {
            var res = new UserActionData
            {
                UserId = user?.Id ?? -1,
                Type = Dal.UserActions.Entities.UserActionType.EmptyNewDir,
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Directory,
                EntityId = dirInfo.Id,
                CustomerId = user.CustomerId,
                Obj = new DirectoryUserActionJson
                {
                    Name = name,
                    DirectoryId = dirInfo.Id,
                    ParentId = currentDirectory.Id,
                    ParentName = currentDirectory.Name,
                    Context = user?.ApiContext
                }
            };
            var additional = res.Clone();
            additional.EntityId = currentDirectory.Id;
            additional.IsAdditional = true;
            var toSave = new List<UserActionData> { res, additional };
            _userActionService.Save(toSave);
        }

        /// <summary>
        /// Describes a path for listing. A directory yields its mapped subtree in
        /// DocumentDirectories, a document yields its mapped data in Document, and an empty path
        /// yields the user's root tree. When nothing resolves, only Path is set.
        /// </summary>
        public WebDavResponseItem GetWebDavItem(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            var info = new WebDavResponseItem
            {
                Path = path
            };
            var dirRequest = new DocumentDirectoryRequest { User = user };
            var pats = GetPathElements(path, dirRequest);
            DocumentDirectory dirInfo = null;

            if (pats != null)
            {
                int length = pats.Length;

                for (int i = 0; i < length; i++)
                {
                    var isLast = IsLast(length, i);
                    var name = pats[i];
                    // Unlike GetLastElement, a missing middle segment does not stop the walk. It
                    // is skipped, and later segments are looked up under the last directory found.
                    var directoryId = _directoryService.GetExists(dirInfo?.Id, name, user.Id);
                    if (directoryId != null)
                    {
                        dirInfo = directoryId;
                        if (isLast)
                        {
                            var tree = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest()
                            {
                                Id = dirInfo.Id,
                                User = user,
                                Current = dirInfo
                            });
                            info.DocumentDirectories = MapCollections(tree);
                        }
                        continue;
                    }
                    if (!isLast || dirInfo == null) continue;
                    // The service applies the Like filter; FirstOrDefault then keeps only a
                    // document whose name matches exactly.
                    var file = _directoryService.GetDocuments(new DocumentDirectoryRequest()
                    {
                        Current = dirInfo,
                        Id = dirInfo.Id,
                        User = user,
                        Like = name
                    }).Items.FirstOrDefault(f => f.Name == name);
                    if (file == null)
                    {
                        continue;
                    }
                    info.Document = MapDocument(file);
                }
            }
            else
            {
                // An empty path lists from the request that carries only the user and no directory
                // Id.
                var tree = _directoryService.GetDirectoryTree(dirRequest);
                info.DocumentDirectories = MapCollections(tree);
            }

            return info;
        }

        /// <summary>
        /// Maps each top-level node with its documents and its immediate children. Children are
        /// mapped without their own documents or subdirectories, so the result is at most two
        /// levels deep. Files and Children stay null when a node has none.
        /// </summary>
        private static List<WebDavItemInfo> MapCollections(List<DocumentDirectoryDataModel> tree)
        {
            var d = new List<WebDavItemInfo>();
            foreach (var documentDirectoryDataModel in tree)
            {
                var map = MapDirecotory(documentDirectoryDataModel);
                if (documentDirectoryDataModel.Documents.FastAny())
                {
                    map.Files = new List<WebDavItemInfo>();
                    foreach (var document in documentDirectoryDataModel.Documents)
                    {
                        map.Files.Add(MapDocument(document));
                    }
                }
                if (documentDirectoryDataModel.Children.FastAny())
                {
                    map.Children = new List<WebDavItemInfo>();
                    foreach (var child in documentDirectoryDataModel.Children)
                    {
                        map.Children.Add(MapDirecotory(child));
                    }
                }
                d.Add(map);
            }
            return d;
        }

        /// <summary>
        /// A directory has a single Timestamp, used for both the creation and modification dates; a
        /// null Size is reported as 8192.
        /// </summary>
        private static WebDavItemInfo MapDirecotory(DocumentDirectoryDataModel model)
        {
            var res = new WebDavItemInfo
            {
                CreationDate = model.Timestamp,
                LastModified = model.Timestamp,
                Name = model.Name,
                Size = model.Size ?? 8192
            };
            return res;
        }

        /// <summary>
        /// The creation date comes from Date and the modification date from Timestamp.
        /// </summary>
        private static WebDavItemInfo MapDocument(DocumentDataModel document)
        {
            var res = new WebDavItemInfo
            {
                CreationDate = document.Date,
                LastModified = document.Timestamp,
                Name = document.Name,
                ContentType = document.MimeType,
                Size = document.Size
            };
            return res;
        }

        /// <summary>
        /// Only exceptions from Download are caught; they are logged with the path and message and
        /// turned into null. A path with no matching document also gives null, while errors raised
        /// during the lookup propagate.
        /// </summary>
        public IActionResult GetFileData(string path, IUserInfo userInfo)
        {
            var user = (userInfo as DavUserInfo)?.User;
            var fileInfo = GetDocumentDataModel(path, user);
            try
            {
                if (fileInfo != null)
                {
                    return _localDocumentService.Download(fileInfo.Id, user, false, false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, path + ";" + e.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Конец пути
        /// </summary>
        /// <param name="length">Полная длина</param>
        /// <param name="i">Текущий итератор</param>
        /// <returns></returns>
        private static bool IsLast(int length, int i)
        {
            // For three segments, only i = 2 yields true.
            return length - 1 == i;
        }

        /// <summary>
        /// Strips outer slashes and splits on '/', so "/a/b/" gives [a, b] and sets Like to b and
        /// RequestedPath to both segments. Inner empty segments, as in a//b, remain as empty
        /// strings. A null or blank path returns null and leaves the request untouched.
        /// </summary>
        private static string[] GetPathElements(string path, DocumentDirectoryRequest dirRequest)
        {
            path = path?.Trim('/');
            string[] pats = null;
            string name = null;
            if (!string.IsNullOrWhiteSpace(path))
            {
                pats = path.Split('/');
                if (pats.FastAny())
                {
                    name = pats.Last();
                    if (name != string.Empty)
                    {
                        dirRequest.Like = name;
                        dirRequest.RequestedPath = pats.ToList();
                    }
                }
            }
            return pats;
        }

        private DocumentDataModel GetFileInfo(DocumentDirectoryRequest dirRequest)
        {
            // Must be captured before GetFolderByName replaces Like; the document is then picked
            // by exact name from the folder's Documents.
            var fileName = dirRequest.Like;
            var folder = GetFolderByName(dirRequest);
            var document = folder?.Documents.FirstOrDefault(f => f.Name == fileName);
            return document;
        }

        /// <summary>
        /// Mutates the request: removes the file name from RequestedPath and sets Like to the new
        /// last segment, the containing folder's name, then takes the first tree the service
        /// returns. For example, [a, b, c.txt] becomes [a, b] with Like = b. List.Remove drops the
        /// first element equal to that name. RequestedPath must be set, which only happens for a
        /// non-empty path.
        /// </summary>
        private DocumentDirectoryDataModel GetFolderByName(DocumentDirectoryRequest dirRequest)
        {
            var foldreName = dirRequest.RequestedPath.LastOrDefault();
            dirRequest.RequestedPath.Remove(foldreName);
            dirRequest.Like = dirRequest.RequestedPath.LastOrDefault();
            var folder = _directoryService.GetDirectoryTreeByName(dirRequest)
                .FirstOrDefault();
            return folder;
        }

        private DocumentDataModel GetDocumentDataModel(string path, User user)
        {
            var dirRequest = GetDocumentDirectoryRequest(path, user);
            return GetFileInfo(dirRequest);
        }

        /// <summary>
        /// Splits the path the same way as GetPathElements, but into a fresh request for the user;
        /// for an empty path, Like and RequestedPath stay unset.
        /// </summary>
        private static DocumentDirectoryRequest GetDocumentDirectoryRequest(string path, User user)
        {
            var dirRequest = new DocumentDirectoryRequest { User = user };
            path = path?.Trim('/');
            string[] pats = null;
            string name = null;
            if (!string.IsNullOrWhiteSpace(path))
            {
                pats = path.Split('/');
                if (pats.FastAny())
                {
                    name = pats.Last();
                    if (name != string.Empty)
                    {
                        dirRequest.Like = name;
                        dirRequest.RequestedPath = pats.ToList();
                    }
                }
            }
            return dirRequest;
        }
    }
}
