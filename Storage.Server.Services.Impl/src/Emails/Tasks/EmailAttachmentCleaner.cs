/*
 * Deletes the attachment records of a set of messages together with the stored files they
 * reference. DeleteAttachmentsAsync loads the attachments and asks GetFileIdsToDeleteAsync which
 * file ids may go. It deletes those files through the file service, then removes the attachment
 * rows, and returns the number of file ids it sent for deletion.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Files;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Удаляет вложения писем и связанные файлы из хранилища.
/// </summary>
internal sealed class EmailAttachmentCleaner
{
    private readonly IEmailAttachmentRepository _attachmentRepository;
    private readonly IFileService _fileService;

    public EmailAttachmentCleaner(
        IEmailAttachmentRepository attachmentRepository,
        IFileService fileService)
    {
        _attachmentRepository = attachmentRepository ?? throw new ArgumentNullException(nameof(attachmentRepository));
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
    }

    /// <summary>
    /// An empty id collection returns 0 without any repository call.
    /// </summary>
    public async Task<int> DeleteAttachmentsAsync(IReadOnlyCollection<long> messageIds, ISessionContext ctx)
    {
        ArgumentNullException.ThrowIfNull(messageIds);

        if (messageIds.Count == 0)
        {
            return 0;
        }

        var attachments = await _attachmentRepository.GetBatchAsync(messageIds, ctx).ConfigureAwait(false);
        var fileIdsToDelete = await GetFileIdsToDeleteAsync(attachments, messageIds, ctx).ConfigureAwait(false);

        if (fileIdsToDelete.Count > 0)
        {
            await _fileService.DeleteBatchAsync(fileIdsToDelete, ctx).ConfigureAwait(false);
        }

        // Rows are removed after the files and even when no file qualified, so messages without
        // file-backed attachments still lose their rows.
        await _attachmentRepository.DeleteByMessageIdsAsync(messageIds, ctx).ConfigureAwait(false);
        return fileIdsToDelete.Count;
    }

    private async Task<List<long>> GetFileIdsToDeleteAsync(
        IReadOnlyCollection<EmailMessageAttachment> attachments,
        IReadOnlyCollection<long> messageIds,
        ISessionContext ctx)
    {
        // Attachments without a FileId contribute nothing here.
        var attachmentFileIds = attachments
            .Where(a => a.FileId.HasValue)
            .Select(a => a.FileId.Value)
            .Distinct()
            .ToList();

        if (attachmentFileIds.Count > 0)
        {
            // A file also referenced by a message outside messageIds is kept: for files {5, 7}
            // with 7 used elsewhere, {5} remains.
            var usedByOtherMessages = await _attachmentRepository
                .GetFileIdsUsedByOtherMessagesAsync(attachmentFileIds, messageIds, ctx).ConfigureAwait(false);

            if (usedByOtherMessages.Count > 0)
            {
                attachmentFileIds = attachmentFileIds.Except(usedByOtherMessages).ToList();
            }
        }

        // Preview ids skip the other-message check and are added as they are; the final Distinct
        // merges an id appearing both as file and preview.
        var previewFileIds = attachments
            .Where(a => a.PreviewFileId.HasValue)
            .Select(a => a.PreviewFileId.Value);

        return attachmentFileIds.Concat(previewFileIds).Distinct().ToList();
    }
}
