/*
 * Forwards a group-added event to the chat push manager for the message's member jids. Messages
 * with no members are skipped, and any exception the push raises is logged rather than rethrown,
 * so handling still completes.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Old;

public sealed class AddChatMemberMessageHandler : IMessageHandler<AddChatMemberMessage>
{
    private readonly ILocalLogger _logger;
    private readonly IChatPushManager _chatManager;

    public AddChatMemberMessageHandler(ILocalLogger logger,
        IChatPushManager chatManager)
    {
        _logger = logger;
        _chatManager = chatManager;
    }

    public void Handle(AddChatMemberMessage message)
    {
        if (!message.MemberJds.FastAny())
        {
            return;
        }
        
        // Only the exception's message text and the exception object are logged; the handler then
        // returns normally.
        try
        {
            _chatManager.PushGroupAdded(message.GroupUid, message.MemberJds);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message, ex);
        }
    }
}
