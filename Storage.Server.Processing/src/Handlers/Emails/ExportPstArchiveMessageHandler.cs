/*
 * Imports the messages of a stored PST file into one IMAP folder of a user's mailbox and tracks
 * progress on the UserTask carried by the message. Handle saves the task as InProgress, runs
 * ProcessMessage, then saves Completed or Failed. ProcessMessage resolves the owner, the target
 * folder with write access and the file stream. Any of them missing, or a folder from another
 * mailbox, returns false. Otherwise it extracts the PST messages and appends each one inside
 * _emailFolderService.Run, which supplies the open IMAP folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Handles <see cref="ExportPstArchiveMessage"/>.
	/// </summary>
	public sealed class ExportPstArchiveMessageHandler : IMessageHandler<ExportPstArchiveMessage>
	{
		private readonly IFileService _fileService;
		private readonly IPstArchiveService _pstArchiveService;
		private readonly IEmailFolderService _emailFolderService;
		private readonly IUserService _userService;
		private readonly ITaskRepository _taskRepository;
		private readonly ILogger<ExportPstArchiveMessageHandler> _logger;

		/// <summary>
		/// Creates instance of <see cref="ExportPstArchiveMessageHandler"/>.
		/// </summary>
		public ExportPstArchiveMessageHandler(
			IFileService fileService,
			IPstArchiveService pstArchiveService,
			IEmailFolderService emailFolderService,
			IUserService userService,
			ITaskRepository taskRepository,
			ILoggerFactory loggerFactory)
		{
			_fileService = fileService;
			_pstArchiveService = pstArchiveService;
			_emailFolderService = emailFolderService;
			_userService = userService;
			_taskRepository = taskRepository;
			_logger = loggerFactory.CreateLogger<ExportPstArchiveMessageHandler>();
		}

		/// <inheritdoc/>
		public void Handle(ExportPstArchiveMessage message)
		{
			// A null message returns without touching any task status, because the task to update
			// comes from the message itself.
			if (message == null)
			{
				return;
			}

			var task = message.Task;
			try
			{
				// After this save, every path writes a final status: Completed or Failed from the
				// result, or Failed from the catch when ProcessMessage throws.
				UpdateTaskStatus(task, UserTaskStatus.InProgress);

				var success = ProcessMessage(message);

				UpdateTaskStatus(task, success ? UserTaskStatus.Completed : UserTaskStatus.Failed);
			}
			catch (System.Exception ex)
			{
				UpdateTaskStatus(task, UserTaskStatus.Failed);
				_logger.LogError(ex, "Unhandled error while processing PST export {CorrelationId}", message.CorrelationId);
			}
		}

		/// <summary>
		/// Returns false only for a missing owner, folder or file, an unresolvable folder, or a
		/// folder from another mailbox. It returns true once the append loop has run, even if some
		/// messages failed, and also when the PST holds no messages.
		/// </summary>
		private bool ProcessMessage(ExportPstArchiveMessage message)
		{
			_logger.LogInformation("Start PST export {CorrelationId} for mailbox {UserEmailId}", message.CorrelationId, message.UserEmailId);

			var owner = _userService.Get(message.OwnerUserId);
			if (owner == null)
			{
				_logger.LogWarning("Owner user {OwnerId} not found for PST export {CorrelationId}", message.OwnerUserId, message.CorrelationId);
				return false;
			}

			EmailFolder? targetFolder;
			try
			{
				// Exceptions from folder resolution are caught here so they are logged with the
				// folder id and turn into a false result instead of reaching Handle's catch.
				targetFolder = _emailFolderService.GetFolder(message.FolderId, owner, AccessType.Write);
			}
			catch (System.Exception ex)
			{
				_logger.LogError(ex, "Failed to resolve folder {FolderId} for PST export {CorrelationId}", message.FolderId, message.CorrelationId);
				return false;
			}

			if (targetFolder == null)
			{
				_logger.LogWarning("Folder {FolderId} not found for PST export {CorrelationId}", message.FolderId, message.CorrelationId);
				return false;
			}

			// The folder is resolved by FolderId alone, so this check refuses a folder that
			// belongs to a different mailbox than the message's UserEmailId.
			if (targetFolder.UserEmailId != message.UserEmailId)
			{
				_logger.LogWarning("Folder {FolderId} does not belong to mailbox {UserEmailId} (correlation {CorrelationId})",
					message.FolderId, message.UserEmailId, message.CorrelationId);
				return false;
			}

			// The using declaration keeps the stream open until the method returns, after all
			// appends are done.
			using var stream = _fileService.GetStream(message.FileId);
			if (stream == null)
			{
				_logger.LogWarning("File {FileId} not found for PST export {CorrelationId}", message.FileId, message.CorrelationId);
				return false;
			}

			// A null result from extraction is treated as an empty list; ToList materialises the
			// messages so they are counted and then enumerated once in the append loop.
			var extracted = _pstArchiveService.ExtractMessages(stream)?.ToList() ?? new List<PstMessage>();
			if (extracted.Count == 0)
			{
				_logger.LogInformation("PST file {FileId} does not contain messages ({CorrelationId})", message.FileId, message.CorrelationId);
				// An empty PST counts as success, so the task ends Completed.
				return true;
			}

			_emailFolderService.Run(
				(imapFolder, userEmail) =>
				{
					// The folder is opened for read-write only if it is not already open, since
					// Append needs write access.
					if (!imapFolder.IsOpen)
					{
						imapFolder.Open(MailKit.FolderAccess.ReadWrite);
					}

					foreach (var item in extracted)
					{
						try
						{
							// MimeKit's Prepare re-encodes the message so every part fits 7-bit
							// transport with lines of at most 78 characters before it is uploaded.
							item.MimeMessage.Prepare(MimeKit.EncodingConstraint.SevenBit, 78);
							// Messages read in the PST get the \Seen flag; others get no flags and
							// arrive unread.
							var flags = item.IsRead ? MailKit.MessageFlags.Seen : MailKit.MessageFlags.None;
							imapFolder.Append(MimeKit.FormatOptions.Default, new MailKit.AppendRequest(item.MimeMessage, flags));
						}
						catch (System.Exception ex)
						{
							// A failed append is logged and the loop goes on, so one bad message
							// neither stops the rest nor changes the task result.
							_logger.LogError(ex, "Failed to append message from PST file {FileId} to folder {FolderId}", message.FileId, message.FolderId);
						}
						finally
						{
							// Each extracted message is disposed right after its append attempt,
							// whether or not it succeeded.
							item.Dispose();
						}
					}
				},
				owner,
				targetFolder);

			_logger.LogInformation("PST export {CorrelationId} completed for mailbox {UserEmailId}", message.CorrelationId, message.UserEmailId);

			return true;
		}

		/// <summary>
		/// Changes the status on the task object taken from the message and saves it through the
		/// task repository.
		/// </summary>
		private void UpdateTaskStatus(UserTask task, UserTaskStatus status)
		{
			task.Status = status;
			_taskRepository.Save(task);
		}
	}
}
