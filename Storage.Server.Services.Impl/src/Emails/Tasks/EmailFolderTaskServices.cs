/*
 * Groups the message, attachment and folder repositories, the file service, the session provider,
 * the logger factory and the clock that folder tasks need into one holder. Every property is
 * get-only and is set once in the constructor.
 */
using System;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Сервисы, необходимые фоновым задачам приложения.
	/// </summary>
	public sealed class EmailFolderTaskServices
	{
		public IEmailMessageRepository MessageRepository { get; }
		public IEmailAttachmentRepository AttachmentRepository { get; }
		public IFileService FileService { get; }
		public IEmailFolderRepository FolderRepository { get; }
		public ISessionProvider SessionProvider { get; }
		public ILoggerFactory LoggerFactory { get; }
		public ISystemClock Clock { get; }

		public EmailFolderTaskServices(IEmailMessageRepository messageRepository, IEmailAttachmentRepository attachmentRepository, IFileService fileService, IEmailFolderRepository folderRepository, ISessionProvider sessionProvider, ILoggerFactory loggerFactory, ISystemClock clock)
		{
			// Each argument is null-checked and throws ArgumentNullException with its own name. A
			// missing dependency therefore fails when this holder is built, and readers of these
			// properties need no null checks.
			MessageRepository = messageRepository ?? throw new ArgumentNullException(nameof(messageRepository));
			AttachmentRepository = attachmentRepository ?? throw new ArgumentNullException(nameof(attachmentRepository));
			FileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
			FolderRepository = folderRepository ?? throw new ArgumentNullException(nameof(folderRepository));
			SessionProvider = sessionProvider ?? throw new ArgumentNullException(nameof(sessionProvider));
			LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			Clock = clock ?? throw new ArgumentNullException(nameof(clock));
		}
	}
}
