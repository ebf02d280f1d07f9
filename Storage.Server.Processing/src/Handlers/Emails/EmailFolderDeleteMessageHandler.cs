using System;
using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Received messages handler about tasks.
	/// </summary>
	public sealed class EmailFolderDeleteMessageHandler : IMessageHandler<EmailFolderDeleteMessage>
	{
		private readonly IEmailTasksService _tasksService;

		/// <inheritdoc/>
		public EmailFolderDeleteMessageHandler(IEmailTasksService tasksService)
		{
			_tasksService = tasksService;
		}

		/// <summary>
		/// Handler.
		/// </summary>
		/// <param name="message">Entries idetifiers to delete.</param>
		public void Handle(EmailFolderDeleteMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// Only queues the delete task under its background task id; the delete runs later.
			_tasksService.EnqueueDeleteFolderTask(message.BackgroundTaskId, message.Info);
		}
	}
}
