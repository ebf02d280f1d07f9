/*
 * Exports one user's data, folders and files through the export service, with favorites added
 * unless only files are requested. Each message is keyed by the user's ExternalId. A static lock
 * guards a per-instance cache of ids already taken, so a duplicate is dropped only when it reaches
 * the same handler instance.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Impl;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public class ImportDataWithFilesFromCsToCdMessage
{
    public ExportUserInfo userInfo { get; set; }
    public List<FolderExportData> FoldersInfo { get; set; }
    public List<ExportFileInfo> FilesInfo { get; set; }
    public string Path { get; set; }
    public int CustomerId { get; set; }
    public bool OnlyFiles { get; set; }
}

public sealed class ImportDataWithFilesFromCsToCdHandler : IMessageHandler<ImportDataWithFilesFromCsToCdMessage>
{
    private readonly ILogger _logger;
    private readonly IExportUsersService _exportUsersService;
    /// <summary>
    /// Static, so one lock is shared by all instances, although each instance builds its own cache
    /// in the constructor.
    /// </summary>
    private static object _locker = new();
    private readonly ICache<string, ExportUserInfo> _cache;

    public ImportDataWithFilesFromCsToCdHandler(ILoggerFactory loggerFactory, IExportUsersService exportUsersService)
    {
        _logger = loggerFactory.CreateLogger<ImportDataWithFilesFromCsToCdHandler>();
        _exportUsersService = exportUsersService;
        _cache = new Cache<string, ExportUserInfo>(180);
    }

    public void Handle(ImportDataWithFilesFromCsToCdMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var externalId = message.userInfo.ExternalId;
        try
        {
            lock (_locker)
            {
                // A duplicate returns without throwing; it is logged as an error but the message
                // counts as handled.
                if (_cache.IsExists(externalId))
                {
                    _logger.LogError("Already exported");
                    return;
                }

                // The user is marked before the export runs, so a concurrent message for the same
                // user is skipped. A failed export removes the mark below so a redelivery runs again.
                _cache[externalId] = message.userInfo;
            }

            var exportUser = UserExportData.MapUser(message.userInfo);
            var exportFolders = message.FoldersInfo;
            var exportFiles = message.FilesInfo.Select(MapFile).ToList();

            _exportUsersService.ExportUser(new()
            {
                User = exportUser,
                Folders = exportFolders,
                Files = exportFiles,
                FilePath = message.Path,
                customerId = message.CustomerId,
                OnlyFiles = message.OnlyFiles,
            });

            if (!message.OnlyFiles)
            {
                // Favorites run only after ExportUser succeeds, and are skipped when OnlyFiles is
                // set.
                _exportUsersService.ExportFavorites(exportUser);
            }
        }
        catch (Exception e)
        {
            lock (_locker)
            {
                // Removing the mark before rethrowing lets a redelivered message pass the
                // duplicate check.
                _cache.Delete(externalId);
            }
            _logger.LogError(e, "Export {UserInfoExternalId} user error, {ExMessage}", externalId, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Copies the listed fields into the type ExportUser takes; no other field is carried over.
    /// </summary>
    private static FileExportData MapFile(ExportFileInfo? file) => new()
    {
        Id = file.Id,
        FolderId = file.FolderId,
        Title = file.Title,
        CreateBy = file.CreateBy,
        Comment = file.Comment,
        Length = file.Length,
        Version = file.Version,
        IsFavorite = file.IsFavorite,
        UserId = file.UserId,
    };
}
