/*
 * Turns an invite email request into a plain SendEmailMessage through the cast and republishes it
 * on the RabbitMQ service, doing no other work itself.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Processing.Handlers;

public sealed class SendInviteEmailMessageHandler : IMessageHandler<SendInviteEmailMessage>
{
    private readonly IRabbitMqService _mqService;

    public SendInviteEmailMessageHandler(IRabbitMqService mqService)
    {
        _mqService = mqService;
    }

    public void Handle(SendInviteEmailMessage message)
    {
        _mqService.Publish((SendEmailMessage)message);
    }
}
