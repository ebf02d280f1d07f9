/*
 * Copies a changed user email into the pages store when a profile change message carries a new
 * one, keyed by the message's UserId.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Pages;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Pages
{
    public sealed class PagesUserProfileChangedMessageHandler : IMessageHandler<PagesUserProfileChangedMessage>
    {
        private readonly IPagesRepository _pagesRepository;
        private readonly ILogger _logger;

        public PagesUserProfileChangedMessageHandler(IPagesRepository pagesRepository, ILogger<PagesUserProfileChangedMessageHandler> logger)
        {
            _pagesRepository = pagesRepository;
            _logger = logger;
        }

        public void Handle(PagesUserProfileChangedMessage message)
        {
            if (message == null)
                return;

            // Null messages and blank new emails are ignored, so only a real email change triggers
            // an update.
            if (string.IsNullOrWhiteSpace(message.NewEmail))
                return;

            try
            {
                if (!string.IsNullOrWhiteSpace(message.NewEmail))
                    _pagesRepository.UpdateEmail(message.NewEmail, message.UserId);
            }
            catch (Exception ex)
            {
                // Any failure of the update is logged as a warning with only the exception text
                // and then swallowed, so Handle returns normally and the change is not retried
                // here.
                _logger.LogWarning("Ошибка синхронизации профиля pages для UserId:{MessageUserId}: {ExceptionMessage}", message.UserId, ex.Message);
            }
        }
    }
}
