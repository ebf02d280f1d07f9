/*
 * Maps WebDAV paths onto the storage's directories and documents for one user, and carries out
 * rename, copy, upload, delete, move, directory creation, listing and download on them. A path is
 * split into segments and resolved level by level from the user's root directories; GetLastElement
 * then decides whether the last segment is a directory or a document inside the resolved parent.
 * Lookups go through short-lived caches of resolved directories, directory trees, listing results
 * and directory availability. Every mutating method bumps a per-user generation counter in a
 * finally block, which changes all of that user's later cache keys so stale entries stop being
 * hit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Files.Entities;
using FileResult = Storage.Server.Services.Files.Entities.FileResult;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class WebDavRepository : IWebDavRepository
{
	/// <summary>
	/// Lifetimes in seconds passed to the caches below; resolved directories live longest, listings
	/// shortest.
	/// </summary>
	private const int DirectoryCacheSeconds = 10;
	private const int ListingCacheSeconds = 5;
	private const int AvailabilityCacheSeconds = 15;
	/// <summary>
	/// Availability is cached as a string flag, so a null lookup result means "not cached yet"
	/// rather than "not available".
	/// </summary>
	private const string Available = "1";
	private const string NotAvailable = "0";
	private readonly ILogger _logger;
	private readonly IDirectoryService _directoryService;
	private readonly ILocalDocumentService _localDocumentService;
	private readonly IDocumentService _documentService;
	private readonly IUserActionService _userActionService;
	/// <summary>
	/// Per-user generation embedded in every user cache key; a missing entry reads as generation 0.
	/// </summary>
	private readonly ConcurrentDictionary<long, long> _userGenerations = new();
	private readonly Cache<string, DocumentDirectory> _directoryCache = new(DirectoryCacheSeconds);
	private readonly Cache<string, List<DocumentDirectoryDataModel>> _treeCache = new(ListingCacheSeconds);
	private readonly Cache<string, WebDavResponseItem> _itemCache = new(ListingCacheSeconds);
	/// <summary>
	/// Keyed by directory id alone, so entries are shared by all users and are not reset by the
	/// generation counter.
	/// </summary>
	private readonly Cache<string, string> _availabilityCache = new(AvailabilityCacheSeconds);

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
	/// Renames the item at pathFrom to the last segment of pathTo; the parent part of pathTo is
	/// ignored. An unfound entry is returned unchanged for the caller to report.
	/// </summary>
	public WebDavFoundItem Rename(string pathFrom, string pathTo, IUserInfo user)
	{
		var localUser = GetUser(user);
		var entry = GetLastElement(pathFrom, user);
		if (!entry.Found)
			return entry;

		try
		{
			// Null when pathTo has no segments.
			var newName = GetLastSegment(pathTo);
			if (entry.Document is not null)
			{
				_documentService.RenameDocument(entry.Document.Id, newName, localUser);
				// Updates the returned entry so the caller sees the new name without another
				// lookup.
				entry.Document.Name = newName;
			}
			else
			{
				// Root and pattern directories are refused before any rename call.
				EnsureDirectoryCanBeChanged(entry.Directory);
				_directoryService.RenameDirectory(entry.Directory!.Id, newName, localUser);
			}
		}
		finally
		{
			InvalidateUserCache(localUser);
		}

		return entry;
	}

	/// <summary>
	/// Returns true only after a directory copy. Returns false when the destination is unavailable,
	/// the source is missing, or a document was copied.
	/// </summary>
	public bool Copy(string pathFrom, string pathTo, bool overwrite, IUserInfo user)
	{
		var localUser = GetUser(user);
		try
		{
			var destination = GetLastElement(pathTo, user);
			var destinationDirectory = destination.Directory;
			// IsDirectoryAvailable treats null as available, so a missing destination falls
			// through to the Conflict below.
			if (!IsDirectoryAvailable(destinationDirectory))
				return false;
			if (destinationDirectory is null)
				throw new ApiException(ApiStatusCode.Conflict, "Directory not found " + pathTo);

			// The copy rule is only used for directory copies.
			var rules = overwrite ? CopyRules.Overwrite : CopyRules.Rename;
			var source = GetLastElement(pathFrom, user);
			if (!source.Found)
				return false;
			var sourceDirectory = source.Directory;

			if (source.Document is not null)
			{
				// With overwrite, an existing destination document is deleted first. The cache is
				// invalidated before re-resolving pathTo so the stale resolution is not reused.
				if (destination.Document is not null && overwrite)
				{
					_documentService.DeleteDocument(new[] { destination.Document.Id }, localUser, false);
					InvalidateUserCache(localUser);
					destination = GetLastElement(pathTo, user);
					destinationDirectory = destination.Directory;
					if (destinationDirectory is null)
						throw new ApiException(ApiStatusCode.Conflict, "Directory not found " + pathTo);
				}

				// The copy takes the last segment of pathTo as its name.
				_localDocumentService.Copy(new DocumentCopyRequest
				{
					Ids = new() { source.Document.Id },
					DirectoryId = destinationDirectory.Id,
					User = localUser,
					Name = destination.Name
				});
				return false;
			}

			if (sourceDirectory is null)
				throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathFrom);
			_directoryService.CopyDirectory(new List<long> { sourceDirectory.Id }, destinationDirectory.Id, localUser, rules);
			return true;
		}
		finally
		{
			InvalidateUserCache(localUser);
		}
	}

	/// <summary>
	/// Uploads the stream as a document at path, replacing a same-named document if one exists.
	/// Returns 201 for a new document and 204 for a replaced one, each with an ETag.
	/// </summary>
	public WebDavWriteResult WriteFileData(string path, IUserInfo user, Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream);
		var localUser = GetUser(user);
		var segments = SplitPath(path);
		// A file needs at least a root directory plus a name, so top-level files are forbidden.
		if (segments.Length < 2)
			return new WebDavWriteResult { StatusCode = HttpStatusCode.Forbidden };

		var directory = ResolveDirectory(segments, segments.Length - 1, localUser);
		if (directory is null)
			return new WebDavWriteResult { StatusCode = HttpStatusCode.Conflict };
		if (!IsDirectoryAvailable(directory))
			return new WebDavWriteResult { StatusCode = HttpStatusCode.Forbidden };
		// Seekable streams are rewound. Others are buffered fully into memory so Length can be
		// read for the file size.
		if (stream.CanSeek) stream.Position = 0;
		else
		{
			var buffer = new MemoryStream();
			stream.CopyTo(buffer);
			buffer.Position = 0;
			stream = buffer;
		}

		try
		{
			var fileName = segments[^1];
			// If a document with this name exists, its id is passed as DocumentId so the upload
			// replaces it. Its description, MIME type and stored name are kept.
			var existingId = _documentService.GetIdByName(directory.Id, fileName, localUser, true);
			var file = new FileDataModel
			{
				AccessModifier = FileAccessModifier.Private,
				MimeType = FileMimeType.GetMimeType(fileName),
				Name = fileName,
				Size = stream.Length,
				OwnerId = localUser.Id
			};

			if (existingId.HasValue)
			{
				var existing = _documentService.GetDocuments(new List<long> { existingId.Value }).FirstOrDefault();
				if (existing is not null)
				{
					file.Description = existing.Description;
					file.MimeType = existing.MimeType;
					// Keeps the stored name, which may differ in letter case from the requested
					// one.
					if (!string.IsNullOrWhiteSpace(existing.Name)) file.Name = existing.Name;
				}
			}

			var upload = new DocumentUploadInfo
			{
				DocumentId = existingId,
				Directories = new[] { directory.Id }
			};
			var document = _localDocumentService.Upload(
				new FileResult { Stream = stream, File = file },
				localUser,
				upload
			)!.FirstOrDefault();
			if (document is null)
				return new WebDavWriteResult { StatusCode = HttpStatusCode.Forbidden };

			// The ETag comes from Timestamp, falling back to Date. If no tag can be built, the
			// quoted document id is used.
			var modifiedAt = document.Timestamp ?? document.Date;
			return new WebDavWriteResult
			{
				StatusCode = existingId.HasValue ? HttpStatusCode.NoContent : HttpStatusCode.Created,
				ETag = WebDavServiceUtils.GetEntityTag(modifiedAt) ?? $"\"{document.Id}\""
			};
		}
		finally
		{
			InvalidateUserCache(localUser);
		}
	}

	/// <summary>
	/// Deletes the document or directory at path.
	/// </summary>
	public void Delete(string path, IUserInfo user)
	{
		var localUser = GetUser(user);
		var entry = GetLastElement(path, user);
		// A path whose resolved directory is unavailable is ignored silently instead of reported
		// as not found.
		if (!entry.Found && entry.Directory is not null && !IsDirectoryAvailable(entry.Directory))
			return;
		if (!entry.Found)
			throw new ApiException(ApiStatusCode.NotFound, "Resource not found " + path);

		try
		{
			if (entry.Document is not null)
				_documentService.DeleteDocument(new[] { entry.Document.Id }, localUser, false);
			else
			{
				// Root and pattern directories cannot be deleted.
				EnsureDirectoryCanBeChanged(entry.Directory);
				_documentService.DeleteDirectory(entry.Directory, localUser, true);
			}
		}
		finally
		{
			InvalidateUserCache(localUser);
		}
	}

	/// <summary>
	/// Moves and/or renames the item at pathFrom to pathTo. Returns 403, 404, 409 or 412 on
	/// failure, 204 when an existing item was replaced, and 201 otherwise.
	/// </summary>
	public HttpStatusCode Move(string pathFrom, string pathTo, bool overwrite, IUserInfo user)
	{
		var localUser = GetUser(user);
		var fromSegments = SplitPath(pathFrom);
		var toSegments = SplitPath(pathTo);
		// Both paths need a parent directory, so top-level directories can neither be moved nor
		// replaced.
		if (fromSegments.Length < 2 || toSegments.Length < 2)
			return HttpStatusCode.Forbidden;

		var source = GetLastElement(pathFrom, user);
		if (!source.Found)
			return HttpStatusCode.NotFound;
		var destinationDirectory = ResolveDirectory(toSegments, toSegments.Length - 1, localUser);
		if (destinationDirectory is null)
			return HttpStatusCode.Conflict;
		var isDocument = source.Document is not null;
		if (!isDocument)
			EnsureDirectoryCanBeChanged(source.Directory);

		var destination = GetLastElement(pathTo, user);
		// Detects a destination that resolves to the source itself. For example, "/Root/Docs" to
		// "/Root/docs" matches through the case-insensitive fallback, so only a rename happens and
		// nothing is deleted.
		var sameParent = destination.Found && (isDocument
			? destination.Document is not null && destination.Document.Id == source.Document!.Id
			: destination.Document is null && destination.Directory?.Id == source.Directory!.Id);
		var replaced = destination.Found && !sameParent;

		try
		{
			if (replaced)
			{
				if (!overwrite) return HttpStatusCode.PreconditionFailed;
				// The replaced item is deleted before renaming. Returning 412 inside the try still
				// runs the cache invalidation.
				Delete(pathTo, user);
			}

			var sourceParent = ResolveDirectory(fromSegments, fromSegments.Length - 1, localUser);
			var sourceParentId = isDocument ? source.Document!.DirectoryId : source.Directory!.ParentId.GetValueOrDefault();
			// Both the stored parent id and the parent resolved from the path must differ. They
			// can disagree when the path passed through a directory label that points elsewhere.
			var differentParent = destinationDirectory.Id != sourceParentId && destinationDirectory.Id != sourceParent?.Id;
			// Ordinal comparison, so a case-only change still triggers a rename. The rename runs
			// before any move.
			if (!string.Equals(isDocument ? source.Document!.Name : source.Directory!.Name, toSegments[^1], StringComparison.Ordinal))
			{
				if (isDocument)
					_documentService.RenameDocument(source.Document!.Id, toSegments[^1], localUser);
				else
					_directoryService.RenameDirectory(source.Directory!.Id, toSegments[^1], localUser);
			}

			if (differentParent)
			{
				if (isDocument)
					_documentService.MoveDocumentExceptionThrow(new[] { source.Document!.Id }, localUser, destinationDirectory.Id);
				else
					_documentService.MoveDirectory(new List<long> { source.Directory!.Id }, destinationDirectory.Id, localUser, CopyRules.Overwrite);
			}
		}
		finally
		{
			InvalidateUserCache(localUser);
		}

		return replaced ? HttpStatusCode.NoContent : HttpStatusCode.Created;
	}

	/// <summary>
	/// Resolves path to a directory or a document. Name is set to the last segment. On a miss,
	/// Directory still holds the parent so callers can check its availability.
	/// </summary>
	public WebDavFoundItem GetLastElement(string path, IUserInfo user)
	{
		var localUser = GetUser(user);
		var result = new WebDavFoundItem();
		var segments = SplitPath(path);
		if (segments.Length == 0)
			return result;

		result.Name = segments[^1];
		DocumentDirectory? parent = null;
		if (segments.Length > 1)
		{
			parent = ResolveDirectory(segments, segments.Length - 1, localUser);
			if (parent is null) return result;
		}

		// The full path is tried as a directory first, so a directory shadows a document of the
		// same name.
		var directory = ResolveDirectory(segments, segments.Length, localUser);
		if (directory is not null)
		{
			result.Directory = directory;
			result.Found = IsDirectoryAvailable(directory);
			return result;
		}
		// A single-segment path can only be a root directory, since documents need a parent.
		if (parent is null) return result;
		result.Directory = parent;
		if (!IsDirectoryAvailable(parent)) return result;
		var fileId = _documentService.GetIdByName(parent.Id, result.Name, localUser, true);
		if (fileId is not null)
		{
			// Found stays false when the id exists but the document can no longer be loaded.
			result.Document = _documentService.GetDocuments(new List<long> { fileId.Value }).FirstOrDefault()?.Map();
			result.Found = result.Document is not null;
		}

		return result;
	}

	/// <summary>
	/// Creates a directory at path and returns its item. Returns null when the parent is
	/// unavailable.
	/// </summary>
	public WebDavResponseItem MkCol(string path, IUserInfo user)
	{
		var localUser = GetUser(user);
		var segments = SplitPath(path);
		if (segments.Length == 0)
			throw new ApiException(ApiStatusCode.Conflict, "Can not create root directory for WebDAV");
		// Top-level directories cannot be created through WebDAV.
		if (segments.Length == 1)
			throw new ApiException(ApiStatusCode.Forbidden, "Can not create root directory " + segments[0]);

		var parent = ResolveDirectory(segments, segments.Length - 1, localUser);
		if (parent is null)
			throw new ApiException(ApiStatusCode.Conflict, "Parent directory for " + path + " does not exist");
		if (!IsDirectoryAvailable(parent)) return null!;

		var name = segments[^1];
		if (FindChildDirectory(parent, name, localUser) is not null)
			throw new ApiException(ApiStatusCode.MethodNotAllowed, $"Directory already exists {name}; ParentId:{parent.Id}");
		// Owners of the parent skip the write-rights check.
		if (parent.OwnerId != localUser.Id)
			_directoryService.CheckRightsToDirectory(parent, localUser, AccessType.Write);

		try
		{
			var directory = _directoryService.AddDirectory(new DocumentDirectoryDto
			{
				AuthorId = localUser.Id,
				OwnerId = localUser.Id,
				CustomerId = localUser.CustomerId,
				Description = name,
				Name = name,
				ParentId = parent.Id,
				Type = DirectoryType.Local
			});
			SaveUserActions(localUser, directory, name, parent);
			return new WebDavResponseItem { Name = directory.Name, Path = path };
		}
		finally
		{
			InvalidateUserCache(localUser);
		}
	}

	/// <summary>
	/// Saves two records of the new directory: one on the directory itself and an additional clone
	/// whose EntityId is the parent. A null user is recorded with id -1.
	/// </summary>
	private void SaveUserActions(User? user, DocumentDirectory dirInfo, string name, DocumentDirectory currentDirectory)
	{
		var model = new UserActionData
		{
			UserId = user?.Id ?? -1,
			Type = UserActionType.AddDirectory,
			Date = DateTime.UtcNow,
			EntityType = EntityTypes.Directory,
			EntityId = dirInfo.Id,
			CustomerId = user?.CustomerId,
			Obj = new DirectoryUserActionJson
			{
				Name = name,
				DirectoryId = dirInfo.Id,
				ParentId = currentDirectory.Id,
				ParentName = currentDirectory.Name,
				Context = user?.ApiContext
			}
		};
		var additional = model.Clone();
		additional.EntityId = currentDirectory.Id;
		additional.IsAdditional = true;
		_userActionService.Save(new() { model, additional });
	}

	/// <summary>
	/// Builds the listing for path and caches it. The key holds only whether depth is zero, so
	/// depth 1 and deeper share one entry. Misses are cached too.
	/// </summary>
	public WebDavResponseItem GetWebDavItem(string path, IUserInfo user, int depth)
	{
		// A non-WebDAV user is reported as BadRequest here, unlike the ArgumentNullException from
		// GetUser.
		var localUser = (user as DavUserInfo)?.User;
		if (localUser == null)
			throw new ApiException(ApiStatusCode.BadRequest, "User can not be null");
		var segments = SplitPath(path);
		var resultKey = GetUserCacheKey(localUser, "item", depth > 0 ? "1" : "0", string.Join('/', segments));
		var cached = _itemCache[resultKey];
		if (cached is not null) return cached;

		var result = new WebDavResponseItem { Path = path };
		if (segments.Length == 0)
		{
			if (depth > 0)
			{
				// At the root, depth above zero lists the user's whole tree, keeping only
				// available directories; depth zero returns an empty item.
				var tree = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest { User = localUser });
				var accessibleIds = GetAvailableIds(tree.Select(x => x.Id));
				result.DocumentDirectories = MapCollections(tree.Where(x => accessibleIds.Contains(x.Id)).ToList());
			}
		}
		else
		{
			var found = GetLastElement(path, user);
			if (found.Found)
				if (found.Document is null)
					FillDirectoryItem(result, found.Directory!, localUser, depth);
				else if (found.Document.Type == DocumentType.Label)
				{
					// A label is followed to its target document through FileId.
					var document = _documentService.GetDocuments(new List<long> { found.Document.FileId }).FirstOrDefault();
					if (document is not null)
						result.Document = MapDocument(document.Map());
				}
				else if (found.Document.Type == DocumentType.DirectoryLabel)
				{
					// A directory label is followed to the directory it points to, and that
					// directory is listed in its place.
					var directory = _directoryService.GetLocalDir(found.Document.FileId);
					if (directory is not null)
						FillDirectoryItem(result, directory, localUser, depth);
				}
				else
					result.Document = MapDocument(found.Document);
		}

		_itemCache.SetValue(resultKey, result);
		return result;
	}

	/// <summary>
	/// Depth zero yields only the directory itself. Otherwise the cached tree is returned with the
	/// requested directory moved to the front, since the stable sort keeps the order of the rest.
	/// </summary>
	private void FillDirectoryItem(WebDavResponseItem result, DocumentDirectory directory, User? user, int depth)
	{
		if (depth == 0)
		{
			result.DocumentDirectories = new() { MapDirectory(directory) };
			return;
		}

		var tree = GetDirectoryTree(directory, user!);
		result.DocumentDirectories = MapCollections(tree.OrderBy(x => x.Id == directory.Id ? 0 : 1).ToList());
	}

	/// <summary>
	/// Maps each tree node with its own files and its direct children; the children are mapped
	/// without their files.
	/// </summary>
	private static List<WebDavItemInfo> MapCollections(List<DocumentDirectoryDataModel> tree)
	{
		var result = new List<WebDavItemInfo>();
		foreach (var directory in tree)
		{
			var item = MapDirecotory(directory);
			if (directory.Documents.FastAny())
			{
				item.Files = new();
				foreach (var document in directory.Documents)
					item.Files.Add(MapDocument(document));
			}
			if (directory.Children.FastAny())
			{
				item.Children = new();
				foreach (var child in directory.Children)
					item.Children.Add(MapDirecotory(child));
			}
			result.Add(item);
		}
		return result;
	}

	/// <summary>
	/// Directories without a size report 8192.
	/// </summary>
	private static WebDavItemInfo MapDirecotory(DocumentDirectoryDataModel model) => new()
	{
		CreationDate = model.Timestamp,
		LastModified = model.Timestamp,
		Name = model.Name,
		Size = model.Size ?? 8192L
	};

	private static WebDavItemInfo MapDirectory(DocumentDirectory directory) => new()
	{
		CreationDate = directory.Timestamp,
		LastModified = directory.Timestamp,
		Name = directory.Name,
		Size = directory.Size ?? 8192L
	};

	/// <summary>
	/// CreationDate comes from Date and LastModified from Timestamp.
	/// </summary>
	private static WebDavItemInfo MapDocument(DocumentDataModel document) => new()
	{
		CreationDate = document.Date,
		LastModified = document.Timestamp,
		Name = document.Name,
		ContentType = document.MimeType,
		Size = document.Size
	};

	/// <summary>
	/// Returns the download result for a document at path. Returns null for missing items,
	/// directories and directory labels; a label is followed once to its target.
	/// </summary>
	public IActionResult? GetFileData(string path, IUserInfo user)
	{
		var localUser = GetUser(user);
		var found = GetLastElement(path, user);
		if (!found.Found || found.Document is null || found.Document.Type == DocumentType.DirectoryLabel)
			return null;

		var document = found.Document;
		if (document.Type == DocumentType.Label)
		{
			document = _documentService.GetDocuments(new List<long> { document.FileId }).FirstOrDefault()?.Map();
			if (document is null) return null;
		}

		try
		{
			return _localDocumentService.Download(new DocumentDownloadRequest
			{
				Id = document.Id,
				FileId = document.FileId,
				CancellationToken = CancellationToken.None,
				User = localUser
			});
		}
		catch (ApiException)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка WebDAV GET path:{Path};UserId:{UserId};Message:{Message}", path, localUser?.Id, ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Resolves the first count segments to a directory, caching each prefix separately. For
	/// segments [Root, Docs, a.txt] and count 2, keys end in "root" and "root/docs". The first miss
	/// that finds nothing returns null and caches nothing deeper.
	/// </summary>
	private DocumentDirectory? ResolveDirectory(string[] segments, int count, User user)
	{
		if (count <= 0) return null;
		DocumentDirectory? current = null;
		for (var i = 0; i < count; i++)
		{
			var cacheKey = GetUserCacheKey(user, "dir", string.Join('/', segments, 0, i + 1));
			var cached = _directoryCache[cacheKey];
			if (cached is not null)
			{
				current = cached;
				continue;
			}
			// With current null, i is 0, so the lookup searches the roots.
			current = FindChildDirectory(current, segments[i], user);
			if (current is null) return null;
			_directoryCache.SetValue(cacheKey, current);
		}
		return current;
	}

	/// <summary>
	/// Roots are matched exactly, then case-insensitively, then through GetExists.
	/// </summary>
	private DocumentDirectory? FindChildDirectory(DocumentDirectory? parent, string name, User user)
	{
		if (parent is null)
		{
			var roots = _directoryService.GetRootDirectories(user, false).Values;
			return roots.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal))
			       ?? roots.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
			       ?? _directoryService.GetExists(null, name, user.Id);
		}

		var direct = _directoryService.GetChildByName(parent.Id, name);
		if (direct is not null)
			return direct.OwnerId == user.Id || HasReadAccess(direct, parent, user) ? direct : null;

		return FindChildInListing(parent, name, user);
	}

	/// <summary>
	/// Finds a child in the parent's tree listing; lookup errors count as not found. Real child
	/// directories win over directory labels, and exact names win over case-insensitive ones. A
	/// label resolves to its target, whose parent differs from parent.
	/// </summary>
	private DocumentDirectory? FindChildInListing(DocumentDirectory parent, string name, User user)
	{
		List<DocumentDirectoryDataModel> tree;
		try
		{
			tree = GetDirectoryTree(parent, user);
		}
		catch (ApiException)
		{
			return null;
		}
		catch (AccessDeniedException)
		{
			return null;
		}

		// Uses the node for parent when present, else the first node.
		var model = tree.FirstOrDefault(x => x.Id == parent.Id) ?? tree.FirstOrDefault();
		if (model is null) return null;
		var children = model.Children?.ToList() ?? new List<DocumentDirectoryDataModel>(0);
		var child = children.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal))
		            ?? children.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		if (child is not null)
			return _directoryService.GetLocalDir(child.Id);

		var documents = model.Documents?.Where(x => x.Type == DocumentType.DirectoryLabel).ToList()
		                ?? new List<DocumentDataModel>(0);
		var linkedDirectory = documents.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal))
		                      ?? documents.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		if (linkedDirectory is null) return null;
		return _directoryService.GetLocalDir(linkedDirectory.FileId);
	}

	/// <summary>
	/// Either Read or WebDavAccess rights grant visibility.
	/// </summary>
	private bool HasReadAccess(DocumentDirectory directory, DocumentDirectory parent, User user)
	{
		return _directoryService.HasRightsToDirectory(directory, user, AccessType.Read, parent)
		       || _directoryService.HasRightsToDirectory(directory, user, AccessType.WebDavAccess, parent);
	}

	/// <summary>
	/// Trees are cached per user, generation and directory id. A null result becomes an empty list
	/// and is cached too.
	/// </summary>
	private List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectory directory, User user)
	{
		var cacheKey = GetUserCacheKey(user, "tree", directory.Id.ToString(CultureInfo.InvariantCulture));
		var cached = _treeCache[cacheKey];
		if (cached is not null) return cached;
		var tree = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest
		{
			Id = directory.Id,
			User = user,
			Current = directory
		}) ?? new List<DocumentDirectoryDataModel>(0);
		_treeCache.SetValue(cacheKey, tree);
		return tree;
	}

	/// <summary>
	/// Null counts as available; callers handle a missing directory themselves.
	/// </summary>
	private bool IsDirectoryAvailable(DocumentDirectory? directory) => directory is null
		|| GetAvailableIds(new[] { directory.Id }).Contains(directory.Id);

	/// <summary>
	/// Only uncached ids are queried, in one call. Both outcomes are cached, so an unavailable
	/// directory is not re-queried until its entry expires.
	/// </summary>
	private HashSet<long> GetAvailableIds(IEnumerable<long> directoryIds)
	{
		var result = new HashSet<long>();
		var missing = new List<long>();
		foreach (var id in directoryIds.Distinct())
		{
			var cached = _availabilityCache[id.ToString(CultureInfo.InvariantCulture)];
			if (cached is null)
				missing.Add(id);
			else if (cached == Available)
				result.Add(id);
		}
		if (missing.Count == 0)
			return result;

		var db = _directoryService.GetAvailableDirectoryIds(missing);
		foreach (var id in missing)
		{
			var available = db.Contains(id);
			_availabilityCache.SetValue(id.ToString(CultureInfo.InvariantCulture), available ? Available : NotAvailable);
			if (available)
				result.Add(id);
		}
		return result;
	}

	/// <summary>
	/// Refuses changes to root directories, which have no parent, and to pattern directories.
	/// </summary>
	private static void EnsureDirectoryCanBeChanged(DocumentDirectory? directory)
	{
		if (directory is null)
			throw new ApiException(ApiStatusCode.NotFound, "Directory not found");
		if (directory.ParentId is null)
			throw new ApiException(ApiStatusCode.Forbidden, $"Can not change root directory {directory.Id}");
		if (directory.PatternId is not null)
			throw new ApiException(ApiStatusCode.Forbidden, $"Can not change directory {directory.Id}, because this is pattern directory");
	}

	/// <summary>
	/// Old entries are not removed; they become unreachable and expire. The first call stores 1,
	/// replacing the implicit 0.
	/// </summary>
	private void InvalidateUserCache(User? user)
	{
		if (user != null)
			_userGenerations.AddOrUpdate(user.Id, 1, (_, value) => value + 1);
	}

	/// <summary>
	/// The value is lowercased, so paths that differ only in case share entries. For example, user
	/// 7, generation 2, kind "dir" and value "Root/Docs" give "dir:7:2:root/docs".
	/// </summary>
	private string GetUserCacheKey(User user, string kind, string value)
	{
		_userGenerations.TryGetValue(user.Id, out var generation);
		return $"{kind}:{user.Id.ToString(CultureInfo.InvariantCulture)}:{generation.ToString(CultureInfo.InvariantCulture)}:{value?.ToLowerInvariant()}";
	}

	/// <summary>
	/// The depth flag is appended to the kind, for example "item1".
	/// </summary>
	private string GetUserCacheKey(User user, string kind, string depth, string value) =>
		GetUserCacheKey(user, kind + depth, value);

	/// <summary>
	/// Only DavUserInfo carries a user; anything else throws ArgumentNullException.
	/// </summary>
	private static User GetUser(IUserInfo user)
	{
		var localUser = (user as DavUserInfo)?.User;
		ArgumentNullException.ThrowIfNull(localUser);
		return localUser;
	}

	/// <summary>
	/// The split drops empty segments from repeated or trailing slashes; a blank path gives no
	/// segments.
	/// </summary>
	private static string[] SplitPath(string? path)
	{
		var normalized = WebDavServiceUtils.NormalizeRelativePath(path);
		return string.IsNullOrWhiteSpace(normalized)
			? Array.Empty<string>()
			: normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Null when the path has no segments.
	/// </summary>
	private static string? GetLastSegment(string path)
	{
		var segments = SplitPath(path);
		return segments.Length == 0 ? null : segments[^1];
	}
}
