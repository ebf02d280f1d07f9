/*
 * Serves file rows together with their content by pairing the file repository with the storage the
 * external storage factory resolves for each row. Reads start from GetExisting or GetFileInfo.
 * GetStorage or GetStorageAsync then pick the storage by the row's StorageId, and
 * CreateStorageRequest addresses the content by file id and ExternalId. Save runs optional file
 * group validation, chooses a storage, saves the row to obtain an id, writes the content, and
 * stores the returned ExternalId with a second update. Deletes remove rows before content and
 * tolerate I/O failures on the content. HasRights grants access through ownership, the file's
 * directory, or the directories of documents that use the file as a version.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Mappings;
using User = Storage.Server.Contracts.Models.User;

namespace Storage.Server.Services.Impl.Files;

/// <summary>
/// Files: the rows of the Files table (IFileRepository) and their content in the storage the row names
/// (IExternalStorageFactory: the default storage when the row has none). The content is kept under the
/// file's ExternalId, or under the id the storage derives from the file id.
/// </summary>
public sealed class FileService : IFileService
{
    private readonly IFileRepository _fileRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IExternalStorageFactory _externalStorageFactory;
    private readonly IFileGroupValidationService _fileGroupValidationService;
    private readonly IEmailAttachmentRepository _emailAttachmentRepository;
    private readonly ILogger<FileService> _logger;

    public FileService(IFileRepository fileRepository,
                       IDocumentRepository documentRepository,
                       IDirectoryService directoryService,
                       IExternalStorageFactory externalStorageFactory,
                       IFileGroupValidationService fileGroupValidationService,
                       IEmailAttachmentRepository emailAttachmentRepository,
                       ILogger<FileService> logger)
    {
        _fileRepository = fileRepository;
        _documentRepository = documentRepository;
        _directoryService = directoryService;
        _externalStorageFactory = externalStorageFactory;
        _fileGroupValidationService = fileGroupValidationService;
        _emailAttachmentRepository = emailAttachmentRepository;
        _logger = logger;
    }

    /// <summary>Full name of the file's content in its storage.</summary>
    public string GetPath(long fileId, long? dirId)
    {
        // dirId is not consulted. The name comes from the storage named by the file's own row, and
        // a missing row raises NotFound.
        var entity = GetExisting(fileId);
        return GetStorage(entity).GetFullFileName(CreateStorageRequest(entity));
    }

    public bool IsExists(long id)
    {
        var entity = _fileRepository.Get(id);
        // A missing row and a row with status Deleted both count as absent.
        return entity != null && entity.Status != FileStatus.Deleted;
    }

    public void UpdateOwners(List<long> ids, long userId)
    {
        if (!ids.FastAny())
            return;

        _fileRepository.UpdateOwners(ids, userId);
    }

    /// <summary>
    /// The owner of the file, a reader of the directory the file lies in, or a reader of the directory of a
    /// document that has the file as a version.
    /// </summary>
    public bool HasRights(long id, User user)
    {
        if (user == null)
            return false;

        var entity = _fileRepository.Get(id);
        if (entity == null)
            return false;

        // Ownership is checked first, so an owner never triggers a directory lookup.
        if (entity.OwnerId == user.Id)
            return true;

        if (entity.DirectoryId.HasValue && _directoryService.HasRightsToDirectory(entity.DirectoryId.Value, user, AccessType.Read))
            return true;

        // Finds the documents that hold this file as a version. Distinct keeps each document from
        // being checked twice.
        var documentIds = _documentRepository.GetVersionsByFileIds([id]).Distinct().ToList();
        if (!documentIds.FastAny())
            return false;

        // Each distinct directory is tested for Read rights, and Any stops at the first directory
        // that grants them.
        return _documentRepository.GetShort(documentIds)
            .Select(x => x.DirectoryId)
            .Distinct()
            .Any(directoryId => _directoryService.HasRightsToDirectory(directoryId, user, AccessType.Read));
    }

    public FileEntity GetEntity(long id) => _fileRepository.Get(id);

    public Tuple<Stream, FileEntity> Get(long id)
    {
        // Throws NotFound only for a missing row. A Deleted row is still opened here, whereas
        // GetByRequest returns null for it.
        var entity = GetExisting(id);
        return Tuple.Create(OpenContent(entity), entity);
    }

    public async Task<Tuple<Stream, FileEntity>> GetAsync(long id, CancellationToken cancellationToken)
    {
        var entity = GetExisting(id);
        var storage = await GetStorageAsync(entity, cancellationToken).ConfigureAwait(false);
        var stream = await storage.GetStreamAsync(CreateStorageRequest(entity), cancellationToken).ConfigureAwait(false);
        return Tuple.Create(stream, entity);
    }

    public async Task<Stream> GetStreamAsync(long id, CancellationToken cancellationToken)
    {
        var result = await GetAsync(id, cancellationToken).ConfigureAwait(false);
        return result.Item1;
    }

    public Stream GetStream(long id) => OpenContent(GetExisting(id));

    public string GetBase64(long id)
    {
        // A null stream is allowed in using, so missing content gives null rather than an empty
        // string.
        using var stream = GetStream(id);
        if (stream == null)
            return null;

        // The whole content is buffered in memory before encoding, and Base64 output is about a
        // third larger, with 3 bytes becoming 4 characters.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Convert.ToBase64String(memory.ToArray());
    }

    public FileResult Get(DocumentInfo doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Only the id is set on the request, so no user travels with it. A deleted file yields
        // null.
        return GetByRequest(new FileRequest { Id = doc.FileId });
    }

    public FileResult GetByDocumentId(long id)
    {
        var document = _documentRepository.GetShortById(id);
        if (document == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Document {id} was not found");

        return Get(document);
    }

    public FileEntity GetFileInfo(long id) => _fileRepository.Get(id);

    public FileEntity GetFileInfo(FileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var entity = _fileRepository.Get(request.Id);
        // Rights are checked only when the request asks for it, and a missing row returns null
        // without any check. When User is null, HasRights returns false, so the check always
        // denies.
        if (entity != null && request.CheckAccessRights && !HasRights(entity.Id, request.User))
            throw new AccessDeniedException($"user {request.User?.Id} does not have access right to file {request.Id}");

        return entity;
    }

    public FileResult GetByRequest(FileRequest request)
    {
        var entity = GetFileInfo(request);
        if (entity == null || entity.Status == FileStatus.Deleted)
            return null;

        return new FileResult
        {
            File = entity.Map(),
            Stream = OpenContent(entity),
            ExternalId = entity.ExternalId
        };
    }

    public async Task<FileResult> GetAsync(FileRequest request)
    {
        var entity = GetFileInfo(request);
        if (entity == null || entity.Status == FileStatus.Deleted)
            return null;

        var storage = await GetStorageAsync(entity, request.CancellationToken).ConfigureAwait(false);
        return new FileResult
        {
            File = entity.Map(),
            Stream = await storage.GetStreamAsync(CreateStorageRequest(entity), request.CancellationToken).ConfigureAwait(false),
            ExternalId = entity.ExternalId
        };
    }

    /// <summary>The content is kept by file id, so only the row's directory changes.</summary>
    public void Move(long directoryId, long toDirectoryId, long fileId)
    {
        var entity = GetExisting(fileId);
        // The from-directory is informational only: the file moves even if it lies elsewhere, and
        // the mismatch is just logged. The IsEnabled test skips building the log call when
        // Information is off.
        if (entity.DirectoryId.HasValue && entity.DirectoryId != directoryId && _logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("File {FileId} lies in directory {DirectoryId}, not {FromDirectoryId}; moved to {ToDirectoryId}",
                fileId, entity.DirectoryId, directoryId, toDirectoryId);
        }

        _fileRepository.UpdateDirectory(fileId, toDirectoryId);
    }

    /// <summary>A new file with the source's content and type, under another name and directory.</summary>
    public FileEntity CopyToDirectory(long sourceFileId, long toDirectoryId, string name, User user)
    {
        var source = GetExisting(sourceFileId);
        // A null user skips the rights check entirely.
        if (user != null && !HasRights(sourceFileId, user))
            throw new AccessDeniedException($"user {user.Id} does not have access right to file {sourceFileId}");

        // The source stream stays open until the method returns, which is after Save has written
        // the copy.
        using var stream = OpenContent(source);
        // When no name is given, the copy keeps the source name and description. When a name is
        // given, both become that name, so copying "a.pdf" as "b.pdf" gives the description
        // "b.pdf".
        var copy = new FileEntity
        {
            Name = string.IsNullOrWhiteSpace(name) ? source.Name : name,
            MimeType = source.MimeType,
            Json = source.Json,
            Description = string.IsNullOrWhiteSpace(name) ? source.Description : name,
            OwnerId = user?.Id ?? source.OwnerId,
            StorageId = source.StorageId,
            AccessModifier = (int)FileAccessModifier.Copy,
            Status = FileStatus.Stored,
            DirectoryId = toDirectoryId,
            IsLocal = source.IsLocal
        };

        // StorageId is passed explicitly, so Save writes to the source's storage rather than to
        // the user's.
        return Save(new SaveFileServiceRequest { Item = copy, Stream = stream, StorageId = source.StorageId, User = user });
    }

    /// <summary>
    /// Writes the row (a new id when it has none), then the content into the storage asked for (the
    /// user's storage, else the default one), and keeps the id the storage returns as ExternalId. The checks
    /// asked for (request.Checks) go to the file group validation first.
    /// </summary>
    public FileEntity Save(SaveFileServiceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Item);

        var item = request.Item;
        // The file group rules (extension, signature, mime) asked for by the caller, before anything is written.
        if (request.Checks.HasAnyCheck())
        {
            // The stream is handed to the validator, which may move its position. The rewind below
            // accounts for that.
            var validation = _fileGroupValidationService.ValidateUpload(new ValidateFileNameRequest
            {
                User = request.User,
                DirectoryId = item.DirectoryId,
                FileName = item.Name,
                Checks = request.Checks,
                ApiContext = request.ApiContext
            }, item.Name, request.Stream);
            // A rejection raises NotAcceptable with the validator's message, or with a generic
            // message when none is given.
            if (!validation.IsAllowed)
                throw new ApiException(ApiStatusCode.NotAcceptable, validation.Message ?? $"File {item.Name} is not allowed");

            // Rewinds so the storage write below starts at the first byte. A stream that cannot
            // seek is passed on as it is.
            if (request.Stream is { CanSeek: true })
                request.Stream.Position = 0;
        }

        // The request's StorageId wins over the row's. For example, request 3 and row 5 give 3.
        // When both are null, the storage comes from the user, or else from the default.
        var storageId = request.StorageId ?? item.StorageId;
        // Blocks on the factory calls. As the factory is written, the user branch also ends at the
        // default storage.
        var storage = storageId.HasValue
            ? _externalStorageFactory.GetAsync(storageId).GetAwaiter().GetResult()
            : request.User != null
                ? _externalStorageFactory.GetByUserAsync(request.User).GetAwaiter().GetResult()
                : _externalStorageFactory.GetDefaultAsync().GetAwaiter().GetResult();

        // When no storage id was asked for, the row takes the id reported by the chosen storage.
        item.StorageId = storageId ?? storage.StorageId;
        item.IsEncrypted = storage.IsEncryptionEnabled;
        // Size is set only for a seekable stream. Otherwise the item keeps the size it arrived
        // with.
        if (request.Stream is { CanSeek: true })
        {
            request.Stream.Position = 0;
            item.Size = request.Stream.Length;
        }

        // The row is saved before the content, so item.Id is assigned and can key the content. A
        // request without a stream saves only the row.
        _fileRepository.Save([item]);

        if (request.Stream != null)
        {
            // The storage returns the name it stored the content under, and the row's previous
            // ExternalId is passed along with the request.
            item.ExternalId = storage.Save(new PersistStorageRequest
            {
                FileId = item.Id.ToString(CultureInfo.InvariantCulture),
                ExternalId = item.ExternalId,
                Stream = request.Stream,
                StorageId = item.StorageId,
                StorageName = request.StorageName,
                SkipSaveLocalStorage = request.SkipSaveLocalStorage
            });
            // A second write records the ExternalId. If Save throws, the row already exists but
            // this update does not happen.
            _fileRepository.Update(item);
        }

        return item;
    }

    public List<FileEntity> Search(string query)
    {
        // A fixed window of at most 1000 matches from the start. No User is set, so there is no
        // access filter.
        var options = new GetFileListOptions { Query = query, Offset = 0, Count = 1000 };
        return _fileRepository.GetByRequest(options).GetAwaiter().GetResult().ToList();
    }

    public PagingResult<FileDataModel> List(FileListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The list is filtered by user only when the request asks for access checks. A negative
        // offset becomes 0 and a count of zero or less becomes 20, so offset -5 with count 0 reads
        // rows 0 to 19.
        var options = new GetFileListOptions
        {
            Query = request.Query,
            User = request.CheckAccessRights ? request.User : null,
            Offset = Math.Max(0, request.Offset),
            Count = request.Count > 0 ? request.Count : 20
        };

        var items = _fileRepository.GetByRequest(options).GetAwaiter().GetResult().Select(x => x.Map()).ToList();
        return new PagingResult<FileDataModel>
        {
            Items = items,
            Offset = (int)options.Offset,
            TotalCount = _fileRepository.GetCountAsync(options).GetAwaiter().GetResult()
        };
    }

    /// <summary>Removes the rows (and, when asked, the e-mail attachments that point at them) and then their content.</summary>
    public void Delete(List<long> fileIds, bool deleteEmailAttachments = true, ISessionContext sessionContext = null)
    {
        if (!fileIds.FastAny())
            return;

        var entities = _fileRepository.GetByIds(fileIds);
        foreach (var entity in entities)
        {
            // The attachments are removed before the row is deleted, even when the repository then
            // reports the row delete as false.
            if (deleteEmailAttachments)
                _emailAttachmentRepository.DeleteByFileId(entity.Id);

            // Content is deleted only when the repository reports that the row was deleted.
            if (_fileRepository.Delete(entity.Id, sessionContext))
                DeleteContent(entity);
        }
    }

    public async Task DeleteBatchAsync(List<long> fileIds, ISessionContext sessionContext)
    {
        if (!fileIds.FastAny())
            return;

        // Rows are fetched before the batch delete so their StorageId and ExternalId are still
        // known. Unlike Delete, e-mail attachments are left alone, and content is removed for
        // every fetched row.
        var entities = _fileRepository.GetByIds(fileIds);
        await _fileRepository.DeleteBatchAsync(fileIds, sessionContext).ConfigureAwait(false);
        foreach (var entity in entities)
            DeleteContent(entity);
    }

    public void SetFileStatus(long fileId, FileStatus fileStatus)
    {
        var entity = GetExisting(fileId);
        entity.Status = fileStatus;
        _fileRepository.Update(entity);
    }

    private FileEntity GetExisting(long id)
    {
        var entity = _fileRepository.Get(id);
        if (entity == null)
            throw new ApiException(ApiStatusCode.NotFound, $"File {id} was not found");

        return entity;
    }

    private Stream OpenContent(FileEntity entity) => GetStorage(entity).GetStream(CreateStorageRequest(entity));

    private void DeleteContent(FileEntity entity)
    {
        try
        {
            GetStorage(entity).Delete(CreateStorageRequest(entity));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Content of file {FileId} was not deleted", entity.Id);
        }
    }

    /// <summary>
    /// Blocks on the asynchronous storage lookup for the synchronous members.
    /// </summary>
    private IPersistFileStorageService GetStorage(FileEntity entity) =>
        GetStorageAsync(entity, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// A row without a StorageId goes to the default storage.
    /// </summary>
    private Task<IPersistFileStorageService> GetStorageAsync(FileEntity entity, CancellationToken cancellationToken) =>
        entity.StorageId.HasValue
            ? _externalStorageFactory.GetAsync(entity.StorageId, cancellationToken)
            : _externalStorageFactory.GetDefaultAsync(cancellationToken);

    /// <summary>
    /// Only addressing fields are filled. Invariant formatting turns id 1234 into "1234" with no
    /// group separators.
    /// </summary>
    private static PersistStorageRequest CreateStorageRequest(FileEntity entity) => new()
    {
        FileId = entity.Id.ToString(CultureInfo.InvariantCulture),
        ExternalId = entity.ExternalId,
        StorageId = entity.StorageId
    };
}
