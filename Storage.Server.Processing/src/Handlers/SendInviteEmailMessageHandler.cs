using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Common;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// Обработчик отправки сообщений для приглашения нового пользователя
/// </summary>
public sealed class SendInviteEmailMessageHandler : IMessageHandler<SendInviteEmailMessage>
{
    private readonly IRabbitMqService _mqService;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="mqService">Сервис работы с новой шиной</param>
    public SendInviteEmailMessageHandler(IRabbitMqService mqService)
    {
        _mqService = mqService;
    }

    /// <summary>
    /// Обработка отправки сообщений для приглашения нового пользователя
    /// </summary>
    public void Handle(SendInviteEmailMessage message)
    {
        // The invite is passed on as a plain SendEmailMessage so the generic e-mail flow sends it.
        _mqService.Publish(
            (SendEmailMessage)message);
    }
}
