/*
 * Copies a changed profile email into the pages store for the user. Null messages and blank emails
 * are ignored, and a failing update is logged as a warning and swallowed so the handler still
 * returns normally.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Pages;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Pages;

/// <summary>
/// Обработчик обновления email профиля в модуле pages.
/// </summary>
public sealed class PagesUserProfileChangedMessageHandler : Bsa.Msa.Common.Services.MessageHandling.IMessageHandler<PagesUserProfileChangedMessage>
{
    private readonly IPagesRepository _pagesRepository;
    private readonly ILogger _logger;

    /// <summary>
    /// Инициализирует обработчик.
    /// </summary>
    /// <param name="pagesRepository">Репозиторий pages.</param>
    /// <param name="logger">Логгер.</param>
    public PagesUserProfileChangedMessageHandler(IPagesRepository pagesRepository, ILogger<PagesUserProfileChangedMessageHandler> logger)
    {
        _pagesRepository = pagesRepository;
        _logger = logger;
    }
    
    /// <see cref="Bsa.Msa.Common.Services.MessageHandling.IMessageHandler{TMessage}"/>
    public void Handle(PagesUserProfileChangedMessage? message)
    {
        if (message == null)
        {
            return;
        }

        // Whitespace-only emails count as blank, so an address is never cleared through this
        // handler.
        if (string.IsNullOrWhiteSpace(message.NewEmail))
        {
            return;
        }
        
        // Only the exception's message text is logged, not the exception object, so the stack
        // trace is not recorded.
        try
        {
            if (!string.IsNullOrWhiteSpace(message.NewEmail))
            {
                _pagesRepository.UpdateEmail(message.NewEmail, message.UserId);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                "Ошибка синхронизации профиля pages для UserId:{MessageUserId}: {ExceptionMessage}",
                message.UserId,
                e.Message);
        }
    }
}
