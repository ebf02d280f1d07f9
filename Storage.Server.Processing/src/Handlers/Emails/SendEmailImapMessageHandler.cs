using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Services.Emails;
using System;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Processing.Handlers.Emails
{
    [MessageRealization("SendEmailImapMessage", "Сохрания смылки в БД и на IMAP Сервер")]
    public sealed class SendEmailImapMessageHandler : IMessageHandler<SendEmailImapMessage>
    {
        private readonly IEmailMessageOutboxService _emailService;
        private readonly ILogger _logger;
        public SendEmailImapMessageHandler(IEmailMessageOutboxService emailService, ILoggerFactory loggerFactory)
        {
            _emailService = emailService;
            _logger = loggerFactory.CreateLogger<SendEmailImapMessageHandler>();
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed IMAP send is not retried by the bus. The
        /// third argument to EnqueueSend (immediately) is always true here.
        /// </summary>
        public void Handle(SendEmailImapMessage message)
        {
            try
            {
                
                _logger.LogDebug($"SendEmailImapMessageHandler send message {message.Message.Id}");
                _emailService.EnqueueSend(message.Message, message.User, true);
                _logger.LogDebug($"SendEmailImapMessageHandler message was sent {message.Message.Id}");
            }
            catch (Exception error)
            {
                _logger.LogError(error.Message, error);
            }
        }
    }
}
