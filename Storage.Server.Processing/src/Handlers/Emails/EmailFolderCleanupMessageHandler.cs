using System;
using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Received messages handler about dead tasks clean up.
	/// </summary>
	public sealed class EmailFolderCleanupMessageHandler : IMessageHandler<EmailFolderCleanupMessage>
	{
		private readonly IEmailTasksService _tasksService;

		/// <inheritdoc/>
		public EmailFolderCleanupMessageHandler(IEmailTasksService tasksService)
		{
			_tasksService = tasksService;
		}

		/// <summary>
		/// Handler.
		/// </summary>
		/// <param name="message">Entries idetifiers to delete.</param>
		public void Handle(EmailFolderCleanupMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// Only queues the cleanup task under its background task id; the cleanup runs later.
			_tasksService.EnqueueCleanupFolderTask(message.BackgroundTaskId, message.Info);
		}
	}
}
