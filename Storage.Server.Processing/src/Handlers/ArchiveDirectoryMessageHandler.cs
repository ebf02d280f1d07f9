/*
 * Builds a zip of a document directory for a user task and stores it as a new file. Handle marks
 * the task Confirmed, checks that the directory exists and that the caller may read it, then
 * creates a temporary folder named by a new GUID. Process recursively copies the permitted
 * documents and subdirectories into that folder. ZipDir packs the folder, saves the archive
 * through the file service, links it to the task and publishes a metrics message. Task progress is
 * saved at 50 and 100 percent, or Error on failure, and the temporary folder and zip are removed
 * in every outcome that reaches the try block.
 */
using System.IO.Compression;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Helpers;
using FileAccess = Storage.Server.Contracts.AccessType;


namespace Storage.Server.Processing.Handlers;

/// <summary>Обработчик архивации диерктории с документами</summary>
public sealed class ArchiveDirectoryMessageHandler : IMessageHandler<ArchiveDirectoryMessage>
{
	private readonly IFileService _fileService;
	private readonly IDocumentService _documentService;
	private readonly IDirectoryService _directoryService;
	private readonly ISingleRmqBus _singleRmqBus;
	private readonly ITaskRepository _taskRepository;
	private readonly IDocumentRepository _documentRepository;
	private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
	private readonly ILogger _logger;
	/// <summary>
	/// Temp root taken once per handler instance; each message works in its own GUID-named
	/// subfolder under it, so runs do not share paths.
	/// </summary>
	private readonly string _folder;

	/// <summary>Обработчик архивации диерктории с документами</summary>
	public ArchiveDirectoryMessageHandler(
		IFileService fileService,
		IDirectoryService directoryService,
		IDocumentService documentService,
		ITaskRepository taskRepository,
		IDocumentRepository documentRepository,
		IDocumentDirectoryRepository documentDirectoryRepository,
		ILoggerFactory factory,
		ISingleRmqBus singleRmqBus)
	{
		_fileService = fileService;
		_directoryService = directoryService;
		_documentService = documentService;
		_taskRepository = taskRepository;
		_documentRepository = documentRepository;
		_documentDirectoryRepository = documentDirectoryRepository;
		_singleRmqBus = singleRmqBus;
		_logger             = factory.CreateLogger<ArchiveDirectoryMessageHandler>();

		_folder = TempFileHelpers.GetTempDir();
	}

	/// <inheritdoc />
	public void Handle(ArchiveDirectoryMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);

		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Start ArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
		}

		var task = message.Task;
		// The task is saved as Confirmed before any validation, so each early return below moves
		// it on to Error rather than leaving it untouched.
		UserTaskUpdate(task, UserTaskStatus.Confirmed);

		var directory = _documentDirectoryRepository
			.GetByIds([message.DirectoryId])
			.FirstOrDefault();

		if (directory == null)
		{
			_logger.LogError("Directory {MessageDirectoryId} does not exists", message.DirectoryId);
			UserTaskUpdate(task, UserTaskStatus.Error);
			return;
		}

		// Only a directory-type link is tested here: it must carry CanDownload, while a link of
		// another entity type passes this check unchanged.
		if (message.AccessLink is { EntityType: EntityTypes.Directory, } &&
			!message.AccessLink.AccessType.HasRights(FileAccess.CanDownload))
		{
			_logger.LogError("Does not have access rights to directory {DirectoryId}", directory.Id);
			UserTaskUpdate(task, UserTaskStatus.Error);
			return;
		}

		// User rights are checked only when no link was given; with a link, access is decided by
		// the link checks inside Process.
		if (message.User != null && message.AccessLink == null)
		{
			var hasRightToDirectory = _directoryService.HasRightsToDirectory(directory.Id, message.User, FileAccess.Read);
			if (!hasRightToDirectory)
			{
				_logger.LogError("User {UserId} does not have access rights to directory {DirectoryId}",
					message.User.Id, directory.Id);
				UserTaskUpdate(task, UserTaskStatus.Error);
				return;
			}
		}

		// The zip path is a sibling of the work folder (temp/GUID and temp/GUID.zip), so the
		// archive is not inside the folder being packed.
		var guid = Guid.NewGuid().ToString();
		var pathToFile = Path.Combine(_folder, guid);
		var pathToArchive = pathToFile + ".zip";
		try
		{
			Directory.CreateDirectory(pathToFile);
			// Process adds a subfolder named after the directory, so the zip root holds one folder
			// for it; an empty name puts the contents directly at the root.
			Process(directory, message.User, message.AccessLink, pathToFile, message.DocumentIds, message.SubDirectoryIds);
			// Progress only: a null status leaves the current status unchanged.
			UserTaskUpdate(task, null, 50);

			var directoryName = GetNameDir(directory);
			// The "s" format gives a sortable timestamp with a T separator and colons; the name is
			// only stored as the file entity name, not used as a disk path.
			var fileName = $"disk_{directoryName}_{DateTime.UtcNow:s}.zip";

			ZipDir(pathToFile, pathToArchive, task, fileName);
			UserTaskUpdate(task, UserTaskStatus.Completed, 100);
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("End Archive directory {MessageDirectoryId} to {TaskId}",
					message.DirectoryId, message.Task.Id);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error archive DirectoryId:{MessageDirectoryId};Message:{ExMessage}",
				message.DirectoryId, ex.Message);
			// The task is set to Error and the exception is rethrown so the message pipeline also
			// sees the failure.
			UserTaskUpdate(task, UserTaskStatus.Error);
			throw;
		}
		finally
		{
			// Runs after success and after failure; the zip may not exist if packing failed, hence
			// the existence check.
			Directory.Delete(pathToFile, true);
			if (File.Exists(pathToArchive))
			{
				File.Delete(pathToArchive);
			}
		}

		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Finish ArchiveDirectoryMessageHandler on directory id {MessageDirectoryId}", message.DirectoryId);
		}
	}

	/// <summary>Обновить задачу</summary>
	/// <param name="task">задача</param>
	/// <param name="status">статус</param>
	/// <param name="percent">статус</param>
	private void UserTaskUpdate(UserTask task, UserTaskStatus? status, double? percent = null)
	{
		// Null arguments leave the matching field as it was, and the task is saved on every call;
		// for example (task, null, 50) changes only Percent.
		if (percent != null)
		{
			task.Percent = percent.Value;
		}

		if (status != null)
		{
			task.Status = status.Value;
		}

		_taskRepository.Save(task);
	}

	/// <summary>Имя директории на основе типа директории</summary>
	/// <param name="directory">директория</param>
	private static string GetNameDir(DocumentDirectory directory)
	{
		// Default directories use their own name; any other type uses the enum member name.
		if (directory.Type == DirectoryType.Default)
		{
			return directory.Name;
		}

		return directory.Type.ToString();
	}

	/// <summary>Упаковка дирректории в архив</summary>
	/// <param name="rootPath">директория для архивации</param>
	/// <param name="zipPath">путь к архиву</param>
	/// <param name="messageTask">задача</param>
	/// <param name="fileName">имя файла</param>
	private void ZipDir(string rootPath, string zipPath, UserTask messageTask, string fileName)
	{
		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Start zip directory {RootPath} to {ZipPath}", rootPath, zipPath);
		}

		// CreateFromDirectory throws if the destination already exists; the GUID-based path keeps
		// it unique.
		ZipFile.CreateFromDirectory(rootPath, zipPath);
		// The stream gives the entity Size and is passed to Save; the using keeps it open until
		// the method ends, which is before Handle's finally deletes the zip.
		using var fs = new FileStream(zipPath, FileMode.Open);

		var entity = new FileEntity
		{
			AccessModifier = (int)FileAccessModifier.Private,
			MimeType       = "application/zip",
			Name           = fileName,
			Size    = fs.Length,
			OwnerId = messageTask.UserId,
		};

		var result = _fileService.Save(new SaveFileServiceRequest
		{
			SkipSaveLocalStorage = true,
			Item                 = entity,
			Stream               = fs,
		});

		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("File saved fileId:{ResultId} ExternalId:{ResultExternalId}, name:{ZipPath}",
				result.Id, result.ExternalId, zipPath);
		}

		// Linking the stored file to the task ties the archive to the task; the metrics message is
		// then published for the task owner.
		_taskRepository.AddLink(new TaskLinked
		{
			FileId = result.Id,
			TaskId = messageTask.Id,
			UserId = messageTask.UserId,
		});
		_singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = messageTask.UserId });
	}

	/// <summary>Замена невалидных символов</summary>
	/// <param name="filename">имя файла</param>
	private static string ReplaceInvalidChars(string? filename)
	{
		// Null or empty gives an empty string, which Path.Combine ignores, so that content is
		// written straight into the parent folder.
		if (string.IsNullOrEmpty(filename))
		{
			return string.Empty;
		}

		// Splitting on every invalid character and joining with "_" replaces each one with an
		// underscore, for example "a/b" becomes "a_b".
		return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
	}

	/// <summary>Самостоятельная архивация</summary>
	/// <param name="directory">информация о директории</param>
	/// <param name="user">пользователь</param>
	/// <param name="accessLink">доступ через ссылку</param>
	/// <param name="rootPath">директория для архивации</param>
	/// <param name="documentIds">идентификаторы документов для включения (если <paramref name="documentIds"/> не указан, то будут включены все документы в директории</param>
	/// <param name="subDirectoryIds">идентификаторы поддиректорий для включения (если <paramref name="subDirectoryIds"/> не указан, то будут включены все документы в поддиректории</param>
	private void Process(DocumentDirectory directory, User? user, LinkItem? accessLink, string rootPath, List<long>? documentIds, List<long>? subDirectoryIds)
	{
		var files                 = new List<DocumentInfo>();
		var subDirs = new List<DocumentDirectory>();
		// Same link condition as in Handle, recomputed because Process also runs for each nested
		// subdirectory.
		var hasLink = accessLink is { EntityType: EntityTypes.Directory, } &&
		              accessLink.AccessType.HasRights(FileAccess.CanDownload);

		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation(
				"Start archive directory:{DirectoryId} to:{RootPath}; docs filter count:{DocumentIdsCount}; folders filter count:{Count}", directory.Id, rootPath,
				documentIds?.Count ?? 0, subDirectoryIds?.Count ?? 0);
		}

		try
		{
			// Without filters, every document in the directory and its direct child directories
			// are taken. With filters, each list is filled only from its own filter and kept only
			// if directly under this directory, so passing only documentIds leaves subDirs empty.
			if (!documentIds.FastAny() && !subDirectoryIds.FastAny())
			{
				files = _documentRepository.GetShort(directory.Id);
				subDirs = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
				{
					Ids          = [directory.Id],
					OnlyChildren = true,
				});
			}
			else
			{
				if (documentIds.FastAny())
				{
					files = _documentRepository.GetShort(documentIds!)
						.Where(doc => doc.DirectoryId == directory.Id).ToList();
				}

				if (subDirectoryIds.FastAny())
				{
					subDirs = _documentDirectoryRepository.GetByIds(subDirectoryIds!)
						.Where(subDir => subDir.ParentId == directory.Id).ToList();
				}
			}

			// Allowed documents are the user's CanDownload set plus, when the link grants download
			// on this directory, all of them; with neither, the set stays empty and no document is
			// kept. Label-type documents are always dropped.
			if (files.FastAny())
			{
				var allowed = new HashSet<long>();
				if (user != null)
				{
					var ids = files.Select(doc => doc.Id).ToList();
					allowed = _documentService.HasRightsToDocuments(user, FileAccess.CanDownload, ids).ToHashSet();
				}

				if (hasLink && _directoryService.HasRightToDirectory(accessLink!, directory.Id, FileAccess.CanDownload))
				{
					allowed.UnionWith(files.Select(document => document.Id));
				}

				files = files.Where(doc => doc.Type.IsNotLabel() && allowed.Contains(doc.Id)).ToList();
			}

			// Subdirectories follow the same rule, but the link is checked separately for each
			// subdirectory id, one call per id.
			if (subDirs.FastAny())
			{
				var subDirIds       = subDirs.Select(subDir => subDir.Id).ToList();
				var allowedDirs     = new HashSet<long>();
				if (user != null)
				{
					allowedDirs = _directoryService.HasRightsToDirectories(subDirIds, user, FileAccess.CanDownload).ToHashSet();
				}

				if (hasLink)
				{
					foreach (var subDirId in subDirIds)
					{
						if (_directoryService.HasRightToDirectory(accessLink!, subDirId, FileAccess.CanDownload))
						{
							allowedDirs.Add(subDirId);
						}
					}
				}

				subDirs = subDirs.Where(subDir => allowedDirs.Contains(subDir.Id)).ToList();
			}

			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"Found documents {DocumentsCount} and subDirectories {SubDirectoriesCount} for archive directory:{DirectoryId} to:{RootPath}", files.Count,
					subDirs.Count, directory.Id, rootPath);
			}

			var currentName = ReplaceInvalidChars(directory.Name);
			// "." and ".." would point at the current or parent folder in Path.Combine, so their
			// dots become underscores, for example ".." becomes "__".
			if (currentName is "." or "..")
			{
				currentName = currentName.Replace('.', '_');
			}

			var current = Path.Combine(rootPath, currentName);
			if (!Directory.Exists(current))
			{
				Directory.CreateDirectory(current);
			}

			if (subDirs.FastAny() || files.FastAny())
			{
				// Subdirectories are processed one after another before the files, and with null
				// filters, so all of their contents are considered under the same rights checks at
				// every level.
				foreach (var documentDirectory in subDirs)
				{
					Process(documentDirectory, user, accessLink, current, null, null);
				}

				// Documents are written in parallel. The exists-then-CreateNew naming is done under
				// a lock, so two documents that share a name get distinct files.
				var nameLock = new object();
				// The stream is created inside the lock, so a name is claimed before another
				// thread tests it; copying happens outside. Two documents named "a.txt" become
				// "a.txt" and "a.txt-Copy-1", with the suffix placed after the extension.
				Parallel.ForEach(files, documentInfo =>
				{
					if (_logger.IsEnabled(LogLevel.Information))
					{
						_logger.LogInformation("Start copy document:{DocumentInfoId}", documentInfo.Id);
					}

					var document = _fileService.Get(documentInfo);
					if (document != null)
					{
						// If the stream is null, the target file is still created, empty.
						using var documentStream = document.Stream;
						var fileName  = ReplaceInvalidChars(documentInfo.Name);
						var filenPath = Path.Combine(current, fileName);
						var i         = 0;
						FileStream fs;
						lock (nameLock)
						{
							while (File.Exists(filenPath))
							{
								filenPath = Path.Combine(current, $"{fileName}-Copy-{++i}");
							}

							fs = new FileStream(filenPath, FileMode.CreateNew);
						}

						using (fs)
						{
							if (document.Stream != null)
							{
								document.Stream.CopyTo(fs);
								// Flush(true) also asks the OS to write buffered data to disk
								// before the stream is closed.
								fs.Flush(true);
							}
						}

						if (_logger.IsEnabled(LogLevel.Information))
						{
							_logger.LogInformation("End copy document:{DocumentInfoId}", documentInfo.Id);
						}
					}
					else
					{
						if (_logger.IsEnabled(LogLevel.Information))
						{
							_logger.LogInformation("Document not found:{DocumentInfoId}", documentInfo.Id);
						}
					}
				});
			}
		}
		catch (Exception e)
		{
			// Because Process is recursive, an error in a nested directory is logged at each level
			// as it propagates up to Handle.
			_logger?.LogError(e, "Can not archive directory {DirectoryId}", directory.Id);
			throw;
		}
	}
}
