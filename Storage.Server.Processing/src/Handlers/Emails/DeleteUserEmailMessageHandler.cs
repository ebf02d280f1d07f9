using System;
using System.Linq;

using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Files;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Handler for <see cref="DeleteUserEmailMessage"/>.
	/// </summary>
	public sealed class DeleteUserEmailMessageHandler : IMessageHandler<DeleteUserEmailMessage>
	{
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IFileService _fileService;
		private readonly ILogger _logger;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="emailFolderRepository"><see cref="IEmailFolderRepository"/>.</param>
		/// <param name="emailMessageRepository"><see cref="IEmailMessageRepository"/>.</param>
		/// <param name="fileService"><see cref="IFileService"/>.</param>
		/// <param name="factory">Factory for create logger.</param>
		public DeleteUserEmailMessageHandler(IEmailFolderRepository emailFolderRepository, IEmailMessageRepository emailMessageRepository, IFileService fileService, ILoggerFactory factory)
		{
			_emailFolderRepository = emailFolderRepository;
			_emailMessageRepository = emailMessageRepository;
			_fileService = fileService;
			_logger = factory.CreateLogger<DeleteUserEmailMessageHandler>();
		}

		/// <summary>
		/// Handler.
		/// </summary>
		/// <param name="message">Entries idetifiers to delete.</param>
		public void Handle(DeleteUserEmailMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// Attachments are looked up through the messages in the folders of this mailbox only.
			var folders = _emailFolderRepository.GetByEmailId(message.Id);
			var messageIds = folders.FastAny()
				? _emailMessageRepository.GetIds(new GetEmailMessageRequest { FolderIds = folders.Select(x => x.Id).ToList() })
				: new List<long>();
			var fileIds = _emailMessageRepository.GetEmailMessageAttachments(messageIds)
				.Where(a => a.FileId.HasValue)
				.Select(x => x.FileId!.Value).ToList();
			// Files are deleted before the folders, so if a folder delete throws, the files are
			// already gone.
			_fileService.Delete(fileIds);

			// Folders are deleted one at a time, so a failure partway leaves the earlier ones
			// deleted.
			foreach (var folder in folders)
			{
				_emailFolderRepository.Delete(folder.Id);
				_logger.LogWarning("Fetch Delete folder {FolderId}", folder.Id);
			}
		}
	}
}
