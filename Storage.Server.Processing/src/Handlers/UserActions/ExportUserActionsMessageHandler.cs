/*
 * Passes each export message to ISiemExportService.Export; any exception is logged with its
 * message and not rethrown, so a failed export does not leave Handle and the handler returns as if
 * it had finished.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.UserActions;

namespace Storage.Server.Processing.Handlers.UserActions
{
  /// <summary>
  /// Обработчик сообщения о необходимости выгрузки действий пользователей в SIEM
  /// </summary>
  /// <inheritdoc/> 
  public sealed class ExportUserActionsMessageHandler(
    ILoggerFactory loggerFactory,
    ISiemExportService siemExportService) : IMessageHandler<ExportUserActionsMessage>
  {
    private readonly ILogger _logger = loggerFactory.CreateLogger(type: typeof(ExportUserActionsMessageHandler));

    /// <inheritdoc/> 
    public void Handle(ExportUserActionsMessage message)
    {
      try
      {
        siemExportService.Export(message);
      }
      catch (Exception exception)
      {
        _logger.LogError(exception, "Export user actions error, {EMessage}", exception.Message);
      }
    }
  }
}
