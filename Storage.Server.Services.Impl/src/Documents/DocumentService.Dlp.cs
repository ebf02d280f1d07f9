/*
 * Decides whether an action on a document's file may go ahead under DLP scanning rules, and builds
 * a pass-through scan result for actions that skip scanning. EnsureFileOperationAllowed returns
 * early when there is no document, no DLP service or no stored file. It then asks
 * IsDlpRequiredForAction whether a Download needs checking for the caller's module, and finds the
 * owning customer through the document's directory. Full operations hand the decision to the DLP
 * service's EnsureAllowed. Metadata operations read the access decision themselves and are let
 * through, with a log entry, unless a scan is active or the status is Skipped or Infected.
 * ResolveCustomerId turns any lookup failure into a null customer.
 */
using Microsoft.Extensions.Logging;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Dlp;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService
{
    /// <summary>
    /// Проверяет, требуется ли DLP-контроль для операции. Операция просмотра предсказуемо проверяется и из Chat для пользователей модуля.
    /// </summary>
    /// <param name="action">Действие с файлом.</param>
    /// <param name="module">Модуль пользователя, от имени которого выполняется действие.</param>
    /// <returns>true, когда операция требует DLP-проверки.</returns>
    private static bool IsDlpRequiredForAction(DlpScanActions action, Modules? module)
    {
        // Download and Convert count as view actions. Any other action always needs DLP.
        var isTrustedViewAction = action is DlpScanActions.Download or DlpScanActions.Convert;

        // Example: Download from Chat gives true, Download from another module or with a null
        // module gives false, and a non-view action gives true for any module.
        return !isTrustedViewAction || module == Modules.Chat;
    }

    /// <summary>
    /// Строит синтетический результат проверки для пропущенной DLP-проверки.
    /// </summary>
    /// <param name="documentId">Идентификатор документа.</param>
    /// <param name="fileId">Идентификатор файла.</param>
    /// <param name="directoryId">Идентификатор директории.</param>
    /// <param name="customerId">Идентификатор клиента.</param>
    /// <param name="action">Действие с файлом.</param>
    /// <returns>Результат DLP-проверки без постановки в очередь.</returns>
    private static FileDlpScanCheckResult BuildBypassedScanResult(long? documentId, long fileId, long? directoryId, long? customerId, DlpScanActions action)
    {
        // Reports the action as allowed, with nothing to scan and nothing to enqueue. No profile
        // or active scan is claimed, and Message stays null.
        return new FileDlpScanCheckResult
        {
            Action = action,
            DocumentId = documentId,
            FileId = fileId,
            DirectoryId = directoryId,
            CustomerId = customerId,
            NeedScan = false,
            HasApplicableProfile = false,
            IsAllowed = true,
            HasActiveScan = false,
            ShouldEnqueue = false,
            Message = null
        };
    }

    private void EnsureFileOperationAllowed(DocumentInfo? doc, Modules? module = null, bool metadataOperation = false)
    {
        // A non-positive FileId means the document has no stored content to check.
        if (doc == null || _fileDlpProcessingService == null || doc.FileId <= 0)
        {
            return;
        }

        // The action is always Download here, so callers outside the Chat module return at this
        // point and are never checked.
        var isDlpRequired = IsDlpRequiredForAction(DlpScanActions.Download, module);
        if (!isDlpRequired)
        {
            return;
        }

        // The customer may be null when the directory is missing or cannot be read; the null is
        // passed on to the DLP service unchanged.
        var customerId = ResolveCustomerId(doc.DirectoryId);

        if (metadataOperation)
        {
            var accessDecision = _fileDlpProcessingService.GetAccessDecision(doc.FileId, customerId, DlpScanActions.Download, doc.Id);

            // A missing decision is treated the same as an explicit allow.
            if (accessDecision == null || accessDecision.IsAllowed)
            {
                return;
            }

            var status = accessDecision.BlockingStatus;
            // Allowed fallback example: no active scan and a status other than Skipped or Infected
            // lets the metadata call through. An active scan, or an Infected status, falls through
            // to the throw instead.
            var shouldLogAllowedFallback = !accessDecision.HasActiveScan
                                           && status != FileDlpProcessingStatus.Skipped
                                           && status != FileDlpProcessingStatus.Infected;

            if (shouldLogAllowedFallback)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Metadata operation allowed despite DLP status {FileDlpProcessingStatus}: FileId={DocFileId}, DocumentId={DocId}, CustomerId={CustomerId}. Message={DecisionMessage}",
                        accessDecision.BlockingStatus,
                        doc.FileId,
                        doc.Id,
                        customerId,
                        accessDecision.Message);
                }

                return;
            }

            // The caller gets NotAcceptable with code 51006. The decision's message is used, or a
            // fixed text when the decision has none.
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006, accessDecision.Message ?? "Статус проверки файла не позволяет выполнить операцию.");
        }

        // For full operations, any block and its exception come from EnsureAllowed itself.
        _fileDlpProcessingService.EnsureAllowed(doc.FileId, customerId, DlpScanActions.Download, doc.Id);
    }

    /// <summary>
    /// Определяет организацию, которой принадлежит директория.
    /// </summary>
    /// <param name="directoryId">Идентификатор директории.</param>
    /// <returns>Идентификатор организации или null, если его не удалось определить.</returns>
    private long? ResolveCustomerId(long? directoryId)
    {
        // The pattern rejects both null and non-positive ids, so no directory lookup is made for
        // them.
        if (directoryId is not > 0)
        {
            return null;
        }

        try
        {
            // A directory that is not found also yields null.
            return _directoryService.GetDirectory(directoryId.Value)?.CustomerId;
        }
        catch (Exception exception)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning("Не удалось определить организацию для директории {DirectoryId}: {ExMessage}",
                                   directoryId, exception.Message);
            }

            // A lookup failure is logged and never blocks the caller; it only means the customer
            // is unknown.
            return null;
        }
    }
}
