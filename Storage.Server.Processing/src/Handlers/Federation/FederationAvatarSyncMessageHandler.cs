/*
 * Passes each federation avatar sync message to the avatar service and blocks the handler thread
 * until the asynchronous sync ends, with no cancellation.
 */
using System;
using System.Threading;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Impl.Federation;
using Bsa.Msa.Common.Services.MessageHandling;

namespace Storage.Server.Processing.Handlers.Federation;

public sealed class FederationAvatarSyncMessageHandler : IMessageHandler<FederationAvatarSyncMessage>
{
    private readonly FederationAvatarService _avatarService;

    public FederationAvatarSyncMessageHandler(FederationAvatarService avatarService)
    {
        _avatarService = avatarService;
    }

    public void Handle(FederationAvatarSyncMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _avatarService.SyncAsync(message, CancellationToken.None).GetAwaiter().GetResult();
    }
}
