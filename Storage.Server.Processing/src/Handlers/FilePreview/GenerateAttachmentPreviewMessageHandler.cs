/*
 * Builds previews for attachments of one email read over IMAP and stores them as protected JPEG
 * files linked to those attachments. Handle marks the message's task Processing, gets the user's
 * mail client and opens the folder read-only. It then loads the email by its Uid. For each
 * attachment record, GetStreamAndFileInfo supplies content and a file record, either from the MIME
 * part or from an already stored file. Originals not yet stored are saved for the duration of the
 * handler and deleted in the finally block whatever the outcome. The task ends as Done or
 * ProcessingError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.FilePreview;
using Storage.Server.Services.Files;
using IFilePreviewService = Storage.Server.Services.FilePreview.IFilePreviewService;
using Storage.Server.Services.Impl.Emails;

namespace Storage.Server.Processing.Handlers.FilePreview;

/// <inheritdoc />
public sealed class GenerateAttachmentPreviewMessageHandler : IMessageHandler<GenerateAttachmentPreviewMessage>
{
    private readonly IFileService _fileService;
    private readonly Contracts.UserTasks.ITaskRepository _taskRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IEmailMessageService _emailMessageService;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IImapServiceProvider _imapServiceProvider;
    private readonly IFilePreviewService _filePreviewService;
    private readonly IFilePreviewRepository _filePreviewRepository;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger _logger;

    /// <inheritdoc />
    public GenerateAttachmentPreviewMessageHandler(IFileService fileService,
        Contracts.UserTasks.ITaskRepository taskRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus singleRmqBus,
        IEmailMessageService emailMessageService,
        IEmailMessageRepository emailMessageRepository,
        IUserEmailRepository userEmailRepository,
        IImapServiceProvider imapServiceProvider,
        IFilePreviewService filePreviewService,
        IFilePreviewRepository filePreviewRepository, 
        ISessionProvider sessionProvider)
    {
        _fileService = fileService;
        _taskRepository = taskRepository;
        _singleRmqBus = singleRmqBus;
        _emailMessageService = emailMessageService;
        _emailMessageRepository = emailMessageRepository;
        _logger = loggerFactory.CreateLogger<GenerateAttachmentPreviewMessageHandler>();
        _userEmailRepository = userEmailRepository;
        _imapServiceProvider = imapServiceProvider;
        _filePreviewService = filePreviewService;
        _filePreviewRepository = filePreviewRepository;
        _sessionProvider = sessionProvider;
    }

    /// <inheritdoc />
    public void Handle(GenerateAttachmentPreviewMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var task = message.Task;
        task.Status = Contracts.UserTasks.UserTaskStatus.Processing;
        _taskRepository.Save(task);
        // Collects ids of originals saved only for this run; the finally block passes them to
        // Delete even when the list is empty or processing failed.
        var createdFiles = new List<long>();
        try
        {
            using (var sessionContext = _sessionProvider.Get())
            {
                // The account is found by the single UserEmailId; the IMAP client is disposed when
                // the session block ends.
                var userEmail = _userEmailRepository.GetByIds(new() {message.UserEmailId}, sessionContext).FirstOrDefault();
                using var client = _imapServiceProvider.GetClient(userEmail);
                var folder = client.GetFolder(message.FolderPath);
                // Returning here skips the Done save, so the task keeps the Processing status,
                // while the finally block still runs.
                if (!folder.CanOpen)
                {
                    _logger.LogWarning("Folder can not be open: {FolderPath} Email:{UserEmailEmail}", message.FolderPath, userEmail.Email);
                    return;
                }

                if (!folder.IsOpen)
                    folder.Open(MailKit.FolderAccess.ReadOnly);
                
                // The email is addressed by its IMAP unique id, which needs an open folder; the
                // check above opens it when needed.
                var mimeMessage = folder.GetMessage(new MailKit.UniqueId((uint)message.Uid));
                // EntityIds name the attachment records to preview; all of them are looked up in
                // the same MIME message.
                var attachments = _emailMessageRepository.GetAttachments(message.EntityIds, sessionContext);
                foreach (var attachment in attachments)
                {
                    var result = GetStreamAndFileInfo(attachment, mimeMessage);
                    if (result == null)
                    {
                        _logger.LogWarning("Attachment MIME part not found for attachment={AttachmentId}", attachment.Id);
                        continue;
                    }
                    var fileEntity = result.Item2;
                    var originalStream = result.Item1;

                    // An Id of 0 marks a record built from a MIME part rather than a stored file.
                    // Its id must be recorded now, because the same entity is rewritten below as
                    // the preview's record with Id reset. The stream is rewound so the preview is
                    // made from its start rather than from wherever Save left it.
                    if (fileEntity.Id == 0)
                    {
                        _fileService.Save(new SaveFileServiceRequest {Item = fileEntity, Stream = originalStream});
                        createdFiles.Add(fileEntity.Id);
                        originalStream.Position = 0;
                    }
                    
                    var previewStream = _filePreviewService.CreateFilePreview(new FilePreviewServiceRequest
                    {
                        OriginalStream = originalStream,
                        FileInfo = fileEntity,
                        Height = 130,
                        Width = 230,
                    });

                    // A null preview throws, which abandons the remaining attachments and marks
                    // the whole task ProcessingError.
                    if (previewStream == null)
                        throw new ApiException(ApiStatusCode.BadRequest, $"Cannot create preview for attachment with id={attachment.Id}");

                    // The source record becomes the preview's record: Id goes back to default,
                    // ExternalId and DirectoryId are cleared, the type becomes JPEG, access is
                    // protected and the task's user is the owner.
                    fileEntity.Id = default;
                    fileEntity.ExternalId = string.Empty;
                    fileEntity.MimeType = "image/jpeg";
                    fileEntity.Name = $"preview_{attachment.Id}";
                    fileEntity.Description = $"preview_{attachment.Id}";
                    fileEntity.DirectoryId = default;
                    fileEntity.AccessModifier = (int)FileAccessModifier.Protected;
                    fileEntity.OwnerId = task.UserId;

                    FileEntity fileInfo = null;
                    // A failing Save is only logged here so that the preview stream is still
                    // disposed; fileInfo then stays null and the check below turns that into an
                    // ApiException.
                    try
                    {
                        try
                        {
                            fileInfo = _fileService.Save(new SaveFileServiceRequest
                            {
                                Stream = previewStream,
                                Item = fileEntity
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error save file: {EMessage}", ex.Message);
                        }
                    }
                    finally
                    {
                        previewStream.Dispose();
                    }

                    if (fileInfo is not { Id: > 0 })
                        throw new ApiException(ApiStatusCode.BadRequest, $"PreviewId for attachment={attachment.Id} is not created");

                    // The link always stores FileId 0 and identifies the source by EntityType
                    // EmailAttachment and the attachment id, even when the attachment had a stored
                    // file.
                    _filePreviewRepository.Add(new PreviewFileLink
                    {
                        FileId = 0,
                        PreviewFileId = fileInfo.Id,
                        EntityType = EntityTypes.EmailAttachment,
                        EntityId = attachment.Id
                    });

                    // The metrics message is published once per attachment, not once per email.
                    _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = task.UserId });

                    if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation($"Created previewId={fileInfo.Id} for attachment={attachment.Id}");
                }

                task.Status = Contracts.UserTasks.UserTaskStatus.Done;
                _taskRepository.Save(task);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during create file or preview generating: {EMessage}", ex.Message);
            task.Status = Contracts.UserTasks.UserTaskStatus.ProcessingError;
            _taskRepository.Save(task);
        }
        finally
        {
            _fileService.Delete(createdFiles);
        }
    }

    /// <summary>
    /// Returns content and record for one attachment. Without a FileId it finds the MIME part and
    /// copies it to a memory stream rewound to 0. It builds an unsaved record (Id 0) named after
    /// the attachment, with the part's MIME type and the stream length as size; null means the part
    /// was not found. With a FileId it returns the stored file as is, and a missing file throws,
    /// failing the whole task.
    /// </summary>
    private Tuple<Stream, FileEntity> GetStreamAndFileInfo(EmailMessageAttachment attachment, MimeMessage mimeMessage)
    {
        if (attachment.FileId == null)
        {
            var attachmentMime = _emailMessageService.FindMimePart(mimeMessage, attachment);
            if (attachmentMime == null)
                return null; // NOSONAR
            var stream = AttachmentsHelper.GetMemoryStream(attachmentMime);
            stream.Position = 0;
            var newFileEntity = new FileEntity
            {
                AccessModifier = (int)FileAccessModifier.Protected,
                Description = attachment.FileName,
                Name = attachment.FileName,
                Size = stream.Length,
                MimeType = attachmentMime.ContentType.MimeType
            };
            return new Tuple<Stream, FileEntity>(stream, newFileEntity);
        }

        var file = _fileService.Get(attachment.FileId.Value);
        if (file == null)
            throw new ApiException(ApiStatusCode.BadRequest, $"Cannot find file with id={attachment.FileId}");

        return file;
    }
}
