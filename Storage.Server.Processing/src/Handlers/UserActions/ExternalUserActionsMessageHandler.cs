using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Processing.Handlers.UserActions;

/// <summary>
/// Обработчик сообщений с действиями пользователей из внешних источников.
/// </summary>
public sealed class ExternalUserActionsMessageHandler(IUserActionService userActionService)
  : IMessageHandler<ExternalUserActionsMessage>
{
  /// <summary>
  /// Обработка сообщения.
  /// </summary>
  /// <param name="message">Обрабатываемое сообщение.</param>
  public void Handle(ExternalUserActionsMessage message)
  {
    // Actions are handed over as they are; an empty or null list is left for the service to
    // handle.
    ArgumentNullException.ThrowIfNull(message);

    userActionService.SaveExternal(message.Actions);
  }
}
