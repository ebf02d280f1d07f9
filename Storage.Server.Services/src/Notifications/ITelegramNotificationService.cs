using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Services.Notifications;

/// <summary>
/// Links users to Telegram chats and sends them messages per customer.
/// </summary>
public interface ITelegramNotificationService
{
    /// <summary>
    /// Создает уникальный код для привязки, добавляет его в список ожидающих подтверждений
    /// </summary>
    string CreateStartCode(long userId);

    /// <summary>
    /// Регистрирует chat для указанного кода
    /// </summary>
    void RegisterChat(long chatId, string code);

    /// <summary>
    /// Отправка текстового сообщения через бота в Telegram
    /// </summary>
    Task SendMessage(int customerId, long userId, string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Отправка всплывающих уведомлений на телефон
    /// </summary>
    Task SendNotification(int customerId, long userId, EventNotification notification, string lang = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверка настроек
    /// </summary>
    bool IsEnabled(int customerId);

    /// <summary>
    /// Отмена привязки по ИД пользователя
    /// </summary>
    void DisableChat(long userId);

    /// <summary>
    /// Регистрирует webhook в Telegram. Идемпотентен.
    /// </summary>
    Task EnsureWebhookAsync(int customerId, string webhookUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет секрет, под которым Telegram присылает обновления.
    /// </summary>
    bool IsValidWebhookSecret(int customerId, string secretToken);

    /// <summary>
    /// Регистрирует chatId пользователя, приславшего <c>/start</c> с подтверждающим кодом.
    /// </summary>
    bool RegisterChatForUser(long userId, long chatId, string code);
}
