/*
 * Sends an import invite email. The handler reads the template key and subject from its settings
 * once, at construction. For each message it loads the template by that key and publishes a
 * send-email message to the message's address. Failures are logged and rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Processing.Handlers.ImportUsers;

using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using System;

/// <summary>
/// Invite request: Email is the recipient, and UserId only appears in the error log.
/// </summary>
public class ImportUserInviteMessage
{
	public long UserId { get; set; }
	public string Email { get; set; }
}
public sealed class ImportUserInviteMessageHandler : IMessageHandler<ImportUserInviteMessage>
{
	private readonly ILogger _logger;
	private readonly IBusManager _busManager;
	private readonly IMessageSettingsService _messageSettingsService;
	private readonly string _templateKey;
	private readonly string _subject;

	public ImportUserInviteMessageHandler(ISingleRmqBus busManager, IMessageSettingsService messageSettingsService,
		ILoggerFactory loggerFactory, ISettings settings)
	{
		_busManager = busManager;
		_messageSettingsService = messageSettingsService;
		_logger = loggerFactory.CreateLogger<ImportUserInviteMessageHandler>();
		// Missing settings fall back to the ImportInvite template key and an empty subject.
		_templateKey = settings.As().GetAttStrValue("templateKey", "ImportInvite");
		_subject = settings.As().GetAttStrValue("subject", "");
	}

	public void Handle(ImportUserInviteMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);
		try
		{
			var template = _messageSettingsService.GetByKey(_templateKey);
			_busManager.Publish(new SendEmailMessage()
			{
				Subject = _subject,
				ToEmail = message.Email,
				TextBody = template,
			});
		}
		catch (Exception e)
		{
			_logger.LogError("Forming export invocation error for user {MessageUserId}  {ExMessage}", message.UserId, e.Message, e);
			throw;
		}
	}
}
