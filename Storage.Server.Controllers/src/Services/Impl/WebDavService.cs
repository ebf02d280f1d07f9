/*
 * Turns WebDAV operations into repository calls and shapes their outcomes as HTTP answers: status
 * codes, Location and ETag headers, and multistatus XML for property listings. Every repository
 * call receives the caller's User wrapped by DavUserInfo.Create, and Location values are built by
 * WebDavServiceUtils from the request's base path. GetWebDavItem creates a multistatus root, then
 * adds a file response, a directory listing through FillNormalFolder, or a bare root collection,
 * converting each WebDavItemInfo with DirectoryToCollection or FileToWebDavFile. Move, Copy and
 * Rename normalize both paths first, and Copy runs its existence, overwrite and name checks before
 * it calls the repository's Copy.
 */
using System.IO;
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Models.WebDav;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl.Events;

namespace Storage.Server.Controllers.Services.Impl
{
	public sealed class WebDavService : IWebDavService
	{
		readonly IWebDavRepository _webDavRepository;
		readonly ILogger _logger;
		/// <summary>
		/// DAV namespace used for the multistatus root element and for its d prefix declaration.
		/// </summary>
		readonly XNamespace davNs = WebDavElement.Dav;

		public WebDavService(ILoggerFactory loggerFactory, IWebDavRepository webDavRepository)
		{
			_webDavRepository = webDavRepository;
			_logger = loggerFactory.CreateLogger<WebDavService>();
		}

		/// <summary>
		/// Returns null rather than an empty array for a blank or base-only path such as
		/// "/DavWWWRoot", which is how the listing code below recognizes the root.
		/// </summary>
		static string[] GetPathElements(string path)
		{
			var relativePath = WebDavServiceUtils.NormalizeRelativePath(path);
			return !string.IsNullOrWhiteSpace(relativePath) ? relativePath.Split('/') : null;
		}

		/// <summary>
		/// A null item from the repository is answered with 409 Conflict; otherwise the answer is
		/// 201 with a collection Location that prefers the repository's stored path and falls back
		/// to the requested one.
		/// </summary>
		public IActionResult MkCol(string path, User user, string basePath)
		{
			var item = _webDavRepository.MkCol(path, DavUserInfo.Create(user));
			if (item == null)
				return new WebDavResult
				{
					StatusCode = HttpStatusCode.Conflict
				};

			return new WebDavResult
			{
				StatusCode = HttpStatusCode.Created,
				Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
				{
					["Location"] = WebDavServiceUtils.GetResourcePath(basePath, item.Path ?? path, true)
				}
			};
		}

		/// <summary>
		/// Copy also uses this lookup for both source and destination, and the result's Found,
		/// Directory and Document decide the status chosen there.
		/// </summary>
		public WebDavFoundItem GetLastElement(string path, User user)
		{
			return _webDavRepository.GetLastElement(path, DavUserInfo.Create(user));
		}

		public XDocument GetWebDavItem(string path, User user, string basePath, int depth)
		{
			var davResponse = CreateMultiStatus();

			var webDavItem = _webDavRepository.GetWebDavItem(path, DavUserInfo.Create(user), depth);
			var pathElements = GetPathElements(path);

			// At most one branch adds content: a file response when the repository returns a
			// Document, a listing when it returns directories, or a synthetic root collection when
			// the path is blank.
			if (webDavItem.Document != null)
			{
				davResponse.Add(FileToWebDavFile(webDavItem.Document, basePath, pathElements));
			}
			else if (webDavItem.DocumentDirectories.FastAny())
			{
				FillNormalFolder(davResponse, webDavItem.DocumentDirectories, basePath, pathElements, depth);
			}
			else if (string.IsNullOrWhiteSpace(path))
			{
				davResponse.Add(CreateRootCollection(basePath));
			}

			// An empty multistatus yields null instead of an XDocument, for example for a non-root
			// path that matched neither a file nor a directory.
			return !davResponse.Elements().Any()
				? null
				: new (new XDeclaration("1.0", "utf-8", null), davResponse);
		}

		public IActionResult GetFileData(string path, User user)
		{
			// A blank path skips the repository entirely; both that case and a null repository
			// result become 404 Not Found.
			if (!string.IsNullOrWhiteSpace(path))
			{
				var result = _webDavRepository.GetFileData(path, DavUserInfo.Create(user));
				if (result != null)
					return result;
			}

			return new WebDavResult
			{
				StatusCode = HttpStatusCode.NotFound
			};
		}

		public IActionResult Delete(string path, User user)
		{
			_webDavRepository.Delete(path, DavUserInfo.Create(user));
			// 204 No Content is returned whenever the repository call comes back without throwing,
			// since no result from it is inspected.
			return new WebDavResult
			{
				StatusCode = HttpStatusCode.NoContent
			};
		}

		public IActionResult WriteFileData(string path, User user, string basePath, Stream stream)
		{
			var writeResult = _webDavRepository.WriteFileData(path, DavUserInfo.Create(user), stream);

			// Only 201 Created and 204 No Content count as success; any other status from the
			// repository is passed through without headers.
			if (writeResult.StatusCode != HttpStatusCode.Created &&
			    writeResult.StatusCode != HttpStatusCode.NoContent)
				return new WebDavResult
				{
					StatusCode = writeResult.StatusCode
				};
			
			var headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
			// Location is added only for a newly created file and has no trailing slash, and a
			// replaced file answered with 204 gets none; ETag is added only when the repository
			// supplied a non-blank value.
			if (writeResult.StatusCode == HttpStatusCode.Created)
				headers["Location"] = WebDavServiceUtils.GetResourcePath(basePath, path);
			if (!string.IsNullOrWhiteSpace(writeResult.ETag))
				headers["ETag"] = writeResult.ETag;
			return new WebDavResult
			{
				Headers = headers,
				StatusCode = writeResult.StatusCode
			};
		}

		public IActionResult Move(string pathFrom, string pathTo, bool overwrite, User user, string basePath)
		{
			pathFrom = WebDavServiceUtils.NormalizeRelativePath(pathFrom);
			pathTo = WebDavServiceUtils.NormalizeRelativePath(pathTo);

			var result = _webDavRepository.Move(pathFrom, pathTo, overwrite, DavUserInfo.Create(user));

			var modelResult = new WebDavResult
			{
				StatusCode = result
			};
			// On 201 the item is looked up again at its new path, so Location ends with a slash
			// only when the result has no Document; every other status is returned without
			// headers.
			if (result == HttpStatusCode.Created)
			{
				var davDocument = _webDavRepository.GetLastElement(pathTo, DavUserInfo.Create(user));
				var isCollection = davDocument.Document == null;
				modelResult.Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
				{
					["Location"] = WebDavServiceUtils.GetResourcePath(basePath, pathTo, isCollection)
				};
			}

			return modelResult;
		}

		public IActionResult Copy(string pathFrom, string pathTo, bool overwrite, User user, string basePath,
			ApiContext context = null)
		{
			pathFrom = WebDavServiceUtils.NormalizeRelativePath(pathFrom);
			pathTo = WebDavServiceUtils.NormalizeRelativePath(pathTo);

			// Checks run in this order: a missing source gives 404, an existing destination
			// without overwrite gives 412, and a destination result lacking a Directory throws an
			// ApiException with NotFound.
			var davDocument = GetLastElement(pathFrom, user);
			if (!davDocument.Found)
				return new WebDavResult
				{
					StatusCode = HttpStatusCode.NotFound
				};
			
			var davDocumentTo = GetLastElement(pathTo, user);
			if (davDocumentTo.Found && !overwrite)
				return new WebDavResult
				{
					StatusCode = HttpStatusCode.PreconditionFailed
				};
			
			if (davDocumentTo.Directory == null)
				throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + pathTo);

			// Captured before copying because the final choice between 201 and 204 depends on
			// whether the destination existed beforehand.
			var targetExisted = davDocumentTo.Found;
			var createsCollection = davDocument.Document == null;
			// A folder copy must keep its leaf name, compared case-sensitively: "a/docs" to
			// "b/docs" proceeds, while "a/docs" to "b/archive" or "b/Docs" returns 409 Conflict.
			// The check is skipped when either leaf is blank, as for the root.
			if (createsCollection)
			{
				var sourceLeaf = WebDavServiceUtils.GetLastPathSegment(pathFrom);
				var targetLeaf = WebDavServiceUtils.GetLastPathSegment(pathTo);
				if (!string.IsNullOrWhiteSpace(sourceLeaf) &&
				    !string.IsNullOrWhiteSpace(targetLeaf) &&
				    !string.Equals(sourceLeaf, targetLeaf, StringComparison.Ordinal))
				{
					return new WebDavResult
					{
						StatusCode = HttpStatusCode.Conflict
					};
				}
			}
			
			var isCopiedAsynchronously = _webDavRepository.Copy(pathFrom, pathTo, overwrite, DavUserInfo.Create(user));

			// When the repository reports the copy as asynchronous, the answer is 202 Accepted
			// with a collection-style Location, whether the source was a file or a folder.
			if (isCopiedAsynchronously)
			{
				return new WebDavResult
				{
					StatusCode = HttpStatusCode.Accepted,
					Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
					{
						["Location"] = WebDavServiceUtils.GetResourcePath(basePath, pathTo, true)
					}
				};
			}

			// RFC 4918 expects 201 on create and 204 on replace.
			return new WebDavResult
			{
				StatusCode = targetExisted ? HttpStatusCode.NoContent : HttpStatusCode.Created,
				Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
				{
					["Location"] = WebDavServiceUtils.GetResourcePath(basePath, pathTo, createsCollection)
				}
			};
		}

		public IActionResult Rename(string pathFrom, string pathTo, User user, string basePath)
		{
			pathFrom = WebDavServiceUtils.NormalizeRelativePath(pathFrom);
			pathTo = WebDavServiceUtils.NormalizeRelativePath(pathTo);

			// Unlike Move, the repository returns the renamed item itself; a result with Found
			// false gives 404, and any other result gives 201 Created.
			var davDocument = _webDavRepository.Rename(pathFrom, pathTo, DavUserInfo.Create(user));
			if (!davDocument.Found)
				return new WebDavResult
				{
					StatusCode = HttpStatusCode.NotFound
				};

			var directory = davDocument.Directory;
			var document = davDocument.Document;
			// Location gets a trailing slash only when the item has a Directory and no Document.
			var modelResult = new WebDavResult
			{
				StatusCode = HttpStatusCode.Created,
				Headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
				{
					["Location"] =
						WebDavServiceUtils.GetResourcePath(basePath, pathTo, document == null && directory != null)
				}
			};

			return modelResult;
		}

		/// <summary>
		/// Builds the relative path from the parent segments plus the directory's own Name, e.g.
		/// ["a","b"] and "c" give "a/b/c"; null segments give just the Name.
		/// </summary>
		static XElement DirectoryToCollection(WebDavItemInfo directory, string basePath, string[] path)
		{
			string relativePath = WebDavServiceUtils.CombineRelativePath(
				path != null ? string.Join('/', path) : null,
				directory.Name);

			return DirectoryToCollection(directory, basePath, relativePath);
		}

		/// <summary>
		/// Takes relativePath as already complete, labels both timestamps as UTC, and builds the
		/// href as a collection so it ends with a slash.
		/// </summary>
		static XElement DirectoryToCollection(WebDavItemInfo directory, string basePath, string relativePath)
		{
			var createTime = WebDavServiceUtils.NormalizeTimestamp(directory.CreationDate);
			var utcLastModifiedTime = WebDavServiceUtils.NormalizeTimestamp(directory.LastModified);

			var collection = new WebDavCollection(
				WebDavServiceUtils.GetResourcePath(basePath, relativePath, true),
				createTime,
				directory.Name,
				utcLastModifiedTime,
				directory.Size);

			return collection.AsXml();
		}

		/// <summary>
		/// Unlike the directory overload, path must already end with the file's own name, because
		/// file.Name is used only as the display name and is never appended.
		/// </summary>
		static XElement FileToWebDavFile(WebDavItemInfo file, string basePath, string[] path)
		{
			if (file != null)
			{
				string relativePath = WebDavServiceUtils.CombineRelativePath(
					path != null ? string.Join('/', path) : null);
				var createTime = WebDavServiceUtils.NormalizeTimestamp(file.CreationDate);
				var utcLastModifiedTime = WebDavServiceUtils.NormalizeTimestamp(file.LastModified);

				var xWebDavFile = new WebDavFile(
					WebDavServiceUtils.GetResourcePath(basePath, relativePath),
					createTime,
					file.Name,
					utcLastModifiedTime,
					file.Size,
					file.ContentType);

				return xWebDavFile.AsXml();
			}

			// A null file becomes a 404 response element, so a missing file can still appear
			// inside a multistatus.
			return GetNotFoundXElement(path != null ? string.Join('/', path) : null, basePath);
		}

		/// <summary>
		/// Builds a DAV response holding the resource href and a propstat whose status line reads
		/// 404 Not Found.
		/// </summary>
		static XElement GetNotFoundXElement(string pathToFile, string basePath)
		{
			XNamespace d = "DAV:";
			var status = new XElement(d + "status", "HTTP/1.1 404 Not Found");
			var propstat = new XElement(d + "propstat", status);
			var href = new XElement(d + "href", WebDavServiceUtils.GetResourcePath(basePath, pathToFile));
			var element = new XElement(d + "response", new []{href, propstat});
			return element;
		}

		/// <summary>
		/// The root has no stored metadata, so both timestamps are the Unix epoch, the name is
		/// empty and the size is a fixed constant; its href is the base path with a trailing slash.
		/// </summary>
		static XElement CreateRootCollection(string basePath)
		{
			var createTime = WebDavServiceUtils.NormalizeTimestamp(null);
			return new WebDavCollection(
				WebDavServiceUtils.GetResourcePath(basePath, null, true), 
				createTime, 
				string.Empty,
				createTime,
				8192).AsXml();
		}

		/// <summary>
		/// With pathElements null or empty, each href is just the base path plus the directory's
		/// Name.
		/// </summary>
		static void FillRootFolder(XElement multiStatus, List<WebDavItemInfo> directoryInfo, string basePath, string[] pathElements)
		{
			foreach (var directory in directoryInfo)
			{
				multiStatus.Add(DirectoryToCollection(directory, basePath, pathElements));
			}
		}

		static void FillNormalFolder(XElement multiStatus, List<WebDavItemInfo> directoryInfo, string basePath, string[] pathElements, int depth)
		{
			// With no path segments the root collection is listed first, and depth 0 stops before
			// any of its directories are added.
			if (!pathElements.FastAny())
			{
				multiStatus.Add(CreateRootCollection(basePath));

				if (depth == 0)
					return;
				
				FillRootFolder(multiStatus, directoryInfo, basePath, pathElements);
				return;
			}

			// For a non-root path only the first directory is used: it is listed under the
			// requested path itself, then, unless depth is 0, its Children and Files one level
			// below it.
			var dir = directoryInfo.FirstOrDefault();
			if (dir == null)
				return;
			multiStatus.Add(DirectoryToCollection(dir, basePath, string.Join('/', pathElements)));
			
			if (depth == 0)
				return;
			
			if (dir.Children != null)
			{
				foreach (var webDavItemInfo in dir.Children)
				{
					// Child directories get pathElements plus their own Name through the array
					// overload.
					multiStatus.Add(DirectoryToCollection(webDavItemInfo, basePath, pathElements));
				}
			}

			if (dir.Files != null)
			{
				foreach (var webDavItemInfo in dir.Files)
				{
					if (pathElements != null)
					{
						// Files get their Name appended here because FileToWebDavFile does not add
						// it.
						var pathFile = pathElements.Append(webDavItemInfo.Name).ToArray();
						multiStatus.Add(FileToWebDavFile(webDavItemInfo, basePath, pathFile));
					}
				}
			}
		}

		/// <summary>
		/// Creates the multistatus root in the DAV namespace and declares the d prefix for it and
		/// an ns0d prefix on the same element.
		/// </summary>
		XElement CreateMultiStatus()
		{
			return new (
				davNs + "multistatus",
				new XAttribute(XNamespace.Xmlns + "d", davNs),
				new XAttribute(XNamespace.Xmlns + "ns0d", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/"));
		}
	}
}
