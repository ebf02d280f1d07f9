/*
 * Handles an AppendEmailMessagesToSendMessage by logging the item ids it carries and passing those
 * ids to IEmailTasksService.EnqueueSendItems, with no other processing.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails
{
	/// <summary>
	/// Emails handler.
	/// </summary>
	public sealed class AppendEmailMessagesToSendHandler : IMessageHandler<AppendEmailMessagesToSendMessage>
	{
		private readonly IEmailTasksService _emailTasksService;
		private readonly ILogger<AppendEmailMessagesToSendHandler> _logger;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="emailTasksService">Tasks Service.</param>
		/// <param name="logger">Logger instance.</param>
		public AppendEmailMessagesToSendHandler(IEmailTasksService emailTasksService, ILogger<AppendEmailMessagesToSendHandler> logger)
		{
			_emailTasksService = emailTasksService;
			_logger = logger;
		}

		/// <inheritdoc/>
		public void Handle(AppendEmailMessagesToSendMessage message)
		{
			ArgumentNullException.ThrowIfNull(message);

			// The id list is joined only when Information logging is enabled, so the string work
			// is skipped otherwise; a null Ids list is logged as an empty string.
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"RabbitMQ send message received: items [{SendItemIds}]",
					message.Ids == null ? string.Empty : string.Join(",", message.Ids));
			}
			// Ids are passed through unchanged, so a null or empty list still reaches the service.
			_emailTasksService.EnqueueSendItems(message.Ids);
		}
	}
}
