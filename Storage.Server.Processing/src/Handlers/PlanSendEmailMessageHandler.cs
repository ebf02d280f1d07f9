/*
 * Hands each planned notification e-mail to the send-time service. Handle rejects a null message,
 * then passes its MessageId, UserId and SendTime straight to Put, with log entries before and
 * after only when Information logging is enabled.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// Класс обрабатываение сообщений для оповещений на не прочитанные сообщения.
/// </summary>
public sealed class PlanSendEmailMessageHandler : IMessageHandler<PlanSendEmailMessage>
{
    private readonly IEmailTimeSentService _service;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор
    /// </summary>
    public PlanSendEmailMessageHandler(
        IEmailTimeSentService service,
        ILoggerFactory loggerFactory)
    {
        _service = service;
        _logger = loggerFactory.CreateLogger<PlanSendEmailMessageHandler>();
    }

    /// <inheritdoc />
    public void Handle(PlanSendEmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // When Information is off, the IsEnabled check skips the logging call and the boxing of
        // the id and time arguments.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Process message: MessageId={MessageMessageId};UserId={MessageUserId};SendTime:{MessageSendTime}", message.MessageId, message.UserId, message.SendTime);
        }

        // Nothing is validated or transformed here, so the service alone decides how repeated or
        // past SendTime values are handled.
        _service.Put(message.MessageId, message.UserId, message.SendTime);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("End process message: MessageId={MessageMessageId};UserId={MessageUserId};SendTime:{MessageSendTime}", message.MessageId, message.UserId, message.SendTime);
        }
    }
}
