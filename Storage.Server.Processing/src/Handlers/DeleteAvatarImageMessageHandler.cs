/*
 * Passes the entities of an avatar-deletion message to the avatar upload service. Any exception
 * from the deletion is logged with its message and swallowed, so the handler returns normally
 * whether or not the delete succeeded.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Services.Chats;
using System;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Processing.Handlers;

public sealed class DeleteAvatarImageMessageHandler : IMessageHandler<DeleteAvatarImageMessage>
{
    private readonly IAvatarUploadService _avatarUploadService;
    private readonly ILogger<DeleteAvatarImageMessageHandler> _logger;

    public DeleteAvatarImageMessageHandler(
        IAvatarUploadService avatarUploadService, 
        ILogger<DeleteAvatarImageMessageHandler> logger)
    {
        _avatarUploadService = avatarUploadService;
        _logger = logger;
    }

    public void Handle(DeleteAvatarImageMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        // Failures stop here and never reach the message pipeline, so the message is not retried
        // because of them.
        try
        {
            _avatarUploadService.DeleteAvatar(message.Entities);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
    }
}
