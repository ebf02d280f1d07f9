/*
 * Exports one user, with their folders and files, through the export users service, and then their
 * favorites unless the message asks for files only. Before the export, the user's external id is
 * checked and stored in a cache under a lock, so a second message for the same id returns without
 * exporting while the entry stays cached. Any exception removes the id again, is logged and is
 * rethrown, so the message fails.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Impl;

using Bsa.Msa.Common.Services.MessageHandling;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class ImportDataWithFilesFromCsToCdHandler : IMessageHandler<ImportDataWithFilesFromCsToCdMessage>
{
	private readonly ILogger _logger;
	private readonly IExportUsersService _exportUsersService;
	private readonly ICache<string, ExportUserInfo> _cache;
	/// <summary>
	/// Static, so one lock is shared by every instance of this handler; the cache check and the
	/// insert at the top of Handle happen together under it.
	/// </summary>
	private static object _locker = new object();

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
				if (_cache.IsExists(externalId))
				{
					_logger.LogError("Already exported");
					return;
				}

				// The id is cached before the export runs. A failed export removes it below, so a
				// redelivered message runs again.
				_cache[externalId] = message.userInfo;
			}
			var userInfo = UserExportData.MapUser(message.userInfo);
			var foldersInfo = message.FoldersInfo;
			// Each file is copied field by field into a FileExportData; folders go into the
			// request unchanged.
			var filesInfo = message.FilesInfo.Select(MapFile).ToList();
			_exportUsersService.ExportUser(new CsExportUserRequest
			{
				User = userInfo,
				Folders = foldersInfo,
				Files = filesInfo,
				FilePath = message.Path,
				customerId = message.CustomerId,
				OnlyFiles = message.OnlyFiles
			});

			if (!message.OnlyFiles)
			{
				_exportUsersService.ExportFavorites(userInfo);
			}
		}
		catch (Exception exception)
		{
			lock (_locker)
			{
				_cache.Delete(externalId);
			}
			_logger.LogError(exception, "Export {UserInfoExternalId} user error, {ExMessage}", externalId, exception.Message);
			throw;
		}
	}

	private static FileExportData MapFile(ExportFileInfo file)
	{
		return new FileExportData
		{
			Id = file.Id,
			FolderId = file.FolderId,
			Title = file.Title,
			CreateBy = file.CreateBy,
			Comment = file.Comment,
			Length = file.Length,
			Version = file.Version,
			IsFavorite = file.IsFavorite,
			UserId = file.UserId
		};
	}
}
