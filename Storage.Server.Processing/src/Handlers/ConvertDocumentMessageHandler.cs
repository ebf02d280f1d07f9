/*
 * Converts a stored document to another format as a user task. It loads the document and checks
 * that the requested output type can be produced from the document's extension. It then issues a
 * one-hour download link for the conversion service and saves the converted bytes as a new file
 * linked to the task. Last, it publishes a metrics recalculation for the task's user. Handle wraps
 * Process in Run, Completed and Failed task updates, each saved through UserTaskUpdate, and logs
 * then rethrows any error.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;

namespace Storage.Server.Processing.Handlers;

public sealed class ConvertDocumentMessageHandler: IMessageHandler<ConvertDocumentMessage>
{
	private readonly IConvertFileService  _convertFileService;
	private readonly IDocumentRepository  _documentRepository;
	private readonly IFileService         _fileService;
	private readonly ILinkItemRepository  _linkItemRepository;
	private readonly ILogger              _logger;
	private readonly ITaskRepository      _taskRepository;
	private readonly ISingleRmqBus        _singleRmqBus;

	public ConvertDocumentMessageHandler(IFileService fileService, IConvertFileService convertFileService,
		IDocumentRepository documentRepository, ILinkItemRepository linkItemRepository, ITaskRepository taskRepository,
		ILogger<ConvertDocumentMessageHandler> logger, ISingleRmqBus singleRmqBus)
	{
		_fileService = fileService;
		_convertFileService = convertFileService;
		_documentRepository = documentRepository;
		_linkItemRepository = linkItemRepository;
		_taskRepository = taskRepository;
		_logger = logger;
		_singleRmqBus = singleRmqBus;
	}

	public void Handle(ConvertDocumentMessage message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));

		var task = message.Task;
		UserTaskUpdate(task, UserTaskStatus.Run);
		try
		{
			Process(message);
			UserTaskUpdate(task, UserTaskStatus.Completed);
		}
		catch (Exception ex)
		{
			UserTaskUpdate(task, UserTaskStatus.Failed);
			_logger.LogError(ex, "{EMessage}", ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Null arguments leave the matching field unchanged; the task is saved on every call.
	/// </summary>
	private void UserTaskUpdate(UserTask task, UserTaskStatus? status, double? percent = null)
	{
		if (percent.HasValue)
		{
			task.Percent = percent.Value;
		}

		if (status.HasValue)
		{
			task.Status = status.Value;
		}

		_taskRepository.Save(task);
	}

	private void Process(ConvertDocumentMessage message)
	{
		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Start convert document: {MessageDocumentId}", message.DocumentId);
		}

		var doc = _documentRepository.GetShort(new List<long> { message.DocumentId }).FirstOrDefault();
		if (doc is null)
		{
			throw new ApiException(ApiStatusCode.NotFound);
		}

		var docNameWithoutExtension = Path.GetFileNameWithoutExtension(doc.Name);
		// The source extension comes from the MIME type with dots trimmed, matching the trimmed
		// form of outputType in the CanConvert check.
		var ext = doc.MimeType.GetExtensionSafe().Trim('.');
		if (string.IsNullOrEmpty(message.Type))
		{
			throw new ApiException(ApiStatusCode.BadRequest, "Output type not found");
		}

		// Dots are trimmed, e.g. ".pdf" becomes "pdf", before the capability check and the
		// comparisons with lowercase literals below.
		var outputType = message.Type.Trim('.').ToLowerInvariantLocal();
		if (!_convertFileService.CanConvert(ext, outputType))
		{
			throw new ApiException(ApiStatusCode.BadRequest, $"Conversion from {ext} to {outputType} is not supported");
		}

		// The link grants download of the document's current file version to the task's user and
		// expires one hour after creation; the conversion service gets this link, not the bytes.
		var linkItem = new LinkItem
		{
			AccessType = AccessType.CanDownload,
			EntityId = doc.Id,
			EntityType = EntityTypes.Document,
			LifeTime = LinkLifeTimeType.TimeLimit,
			UserId = message.Task.UserId,
			Version = doc.FileId,
			Uid = Guid.NewGuid().ToString(),
			ExpirationDate = DateTime.UtcNow.AddHours(1)
		};
		// The instance returned by Save is what gets passed to Convert.
		linkItem = _linkItemRepository.Save(linkItem);

		var data = _convertFileService.Convert(linkItem, ext, outputType, docNameWithoutExtension);
		// Image outputs are stored as a zip, so converting "report.docx" to "png" produces a file
		// named "report.zip" with the MIME type derived from that name.
		if (new HashSet<string>() { "jpg", "png" }.Contains(outputType))
		{
			outputType = "zip";
		}

		var docNameWithExt = docNameWithoutExtension + "." + outputType;
		var mimeType = docNameWithExt.GetMimeType();

		// A null result throws InvalidDataException below, which Handle turns into a Failed task.
		if (data != null)
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("converted document:{MessageDocumentId}", message.DocumentId);
			}

			using var ms = new MemoryStream(data);
			var file = new FileEntity
				{
					AccessModifier = 2,
					Name = docNameWithExt,
					MimeType = mimeType,
					Description = "Converted from " + docNameWithoutExtension,
					Size = ms.Length,
					OwnerId = message.Task.UserId
				};

			// Size is taken from the stream, which wraps the converted bytes.
			var result = _fileService.Save(new SaveFileServiceRequest { SkipSaveLocalStorage = true, Item = file, Stream= ms });
			// Links the new file to the task so it can be found through the task.
			_taskRepository.AddLink(new TaskLinked()
			{
				FileId = result.Id,
				TaskId = message.Task.Id,
				UserId = message.Task.UserId
			});
			// Only PDF results become the document's OfflineFileId; since jpg and png were already
			// remapped to zip, they never reach this branch.
			if (outputType =="pdf")
			{
				doc.OfflineFileId = result.Id;
				_documentRepository.Save(new List<DocumentInfo>(){ doc }, false);
			}
			// Only UserId is set; the message type is the one consumed by
			// CalculateUserSpaceByEventHandler.
			_singleRmqBus.Publish(new CalcUserMetricsDocumentMessage() {UserId = message.Task.UserId});
		}
		else
		{
			throw new InvalidDataException(
				$"Doc or stream no found: {doc.Id}, {message.DocumentId}, fileId: {doc.FileId}, folderId: {doc.DirectoryId}");
		}
	}
}
