/*
 * Manages stored email messages for users: saving new and draft messages, linking messages into
 * threads, reading them with their attachments, marking them read, and serving attachments and raw
 * source. Persistence goes through the message, attachment, folder and file repositories and
 * services. Side effects such as search indexing, folder counter reconciliation, preview
 * generation and user metrics are published on the RabbitMQ bus. When content is absent from the
 * database, it is fetched from the IMAP server through MailKit and parsed with MimeKit. Messages
 * created locally carry a negative Uid, and GetSource, GetAttachments and MarkAsRead only contact
 * IMAP for positive ones.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using MimeKit;
using Npgsql;
using Org.BouncyCastle.Asn1.X509;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.FilePreview;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.AccessRights;
using Storage.Server.Services.Impl.Users;
using Storage.Server.Services.Impl.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Implements IEmailMessageService over the injected repositories and services; Dispose releases
/// the bus and the message cache held in fields.
/// </summary>
public sealed class EmailMessageService: IEmailMessageService, IDisposable
{
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;
    private readonly IEmailFolderService _emailFolderService;
    private readonly IFileService _fileService;
    private readonly ISystemClock _clock;
    private readonly IUserService _userService;
    private readonly IEmailAttachmentRepository _emailAttachmentRepository;
    private readonly IUserEmailService _userEmailService;
    private readonly IEmailAccessRightsService _emailAccessRightsService;
    private readonly ILinkService _linkService;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly IFilePreviewRepository _filePreviewRepository;
    private readonly IDocumentService _documentService;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IImapServiceProvider _imapServiceProvider;
    private readonly ITaskRepository _taskRepository;
    /// <summary>
    /// Finds cid: references in HTML; the cid group stops at a quote, apostrophe, '&gt;' or
    /// whitespace, so src="cid:img01@host" yields img01@host. Case is ignored, so CID: also
    /// matches. FillCidAttachments uses it to rewrite matches, and HtmlContainsCidReference only to
    /// test them.
    /// </summary>
    private static readonly Regex CidRegex = new Regex( "cid:(?<cid>[^\"'>\\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled );
    /// <summary>
    /// Matches everything after the first '@' of an address; GenerateMessageId appends that text to
    /// a new GUID. For a value with two '@' signs, the second one stays inside the matched domain
    /// part.
    /// </summary>
    private readonly Regex _domainRegex = new Regex(
        "(?<=@).+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant );
    /// <summary>
    /// Messages keyed by id. GetMessage returns an entry from here after a rights check, skipping
    /// database and IMAP work. RemoveFromCache drops one id, and MarkAsRead clears the whole cache
    /// after changing read flags.
    /// </summary>
    private readonly Cache<long, EmailMessage> _cacheMessage = new(30);

    /// <summary>
    /// All collaborators are injected; only the logger is derived, created from the factory under
    /// this class's category.
    /// </summary>
    public EmailMessageService( IEmailMessageRepository emailMessageRepository,
                                ISingleRmqBus singleRmqBus,
                                ILoggerFactory loggerFactory,
                                IEmailFolderService emailFolderService,
                                IFileService fileService,
                                ISystemClock clock,
                                IUserService userService,
                                IEmailAttachmentRepository emailAttachmentRepository,
                                IUserEmailService userEmailService,
                                IEmailAccessRightsService emailAccessRightsService,
                                ILinkService linkService,
                                ILinkItemRepository linkItemRepository,
                                IFilePreviewRepository filePreviewRepository,
                                IDocumentService documentService,
                                ISessionProvider sessionProvider,
                                IEmailFolderRepository emailFolderRepository,
                                IImapServiceProvider imapServiceProvider,
                                ITaskRepository taskRepository )
    {
        _emailMessageRepository = emailMessageRepository;
        _singleRmqBus = singleRmqBus;
        _emailFolderService = emailFolderService;
        _fileService = fileService;
        _clock = clock;
        _userService = userService;
        _emailAttachmentRepository = emailAttachmentRepository;
        _userEmailService = userEmailService;
        _emailAccessRightsService = emailAccessRightsService;
        _linkService = linkService;
        _linkItemRepository = linkItemRepository;
        _filePreviewRepository = filePreviewRepository;
        _documentService = documentService;
        _sessionProvider = sessionProvider;
        _emailFolderRepository = emailFolderRepository;
        _imapServiceProvider = imapServiceProvider;
        _logger = loggerFactory.CreateLogger<EmailMessageService>();
        _taskRepository = taskRepository;
    }

    /// <summary>
    /// Persists the batch, optionally queues it for indexing, then asks for the counters of each
    /// touched folder to be reconciled. Folder ids are deduplicated, so messages in folders 3, 3
    /// and 7 produce one message with FolderIds [3, 7]. Null items are skipped there, and an empty
    /// or null batch publishes no reconcile message.
    /// </summary>
    public void SaveMessages( PersistEmailMessageRequest request )
    {
        ArgumentNullException.ThrowIfNull( request );

        _emailMessageRepository.Save( request.Items );

        // Indexing is opt-in per request; UpdateThreads passes false. Publish catches and logs bus
        // errors, so an indexing failure does not undo the save above.
        if( request.NeedIndexing )
            Publish( request.Items );

        var affectedFolders = request.Items?.Where( x => x != null ).Select( x => x.FolderId ).Distinct().ToList();
        if( affectedFolders != null && affectedFolders.Count > 0 )
            _singleRmqBus.Publish( new ReconcileEmailFolderCountersMessage { FolderIds = affectedFolders } );
    }

    /// <summary>
    /// Assigns one thread id to the message and the messages it references within a mailbox, then
    /// recomputes the flags shared by the whole thread. All reads and writes go through the
    /// caller's session. The caller's messageIds list is mutated: it gains mailMessage.MessageId.
    /// </summary>
    public void UpdateThread( EmailMessage     mailMessage,
                              List<string>  messageIds,
                              long            userEmailId,
                              ISessionContext session )
    {
        ArgumentNullException.ThrowIfNull( mailMessage );
        ArgumentNullException.ThrowIfNull( messageIds );

        if( _logger.IsEnabled( LogLevel.Trace ) )
            _logger.LogTrace( "Start update thread for message {MessageId}", mailMessage.Id );

        // Reuses a thread id already held by any referenced message. When none has one, a new GUID
        // starts the thread, so a reply to an unknown message still gets a thread of its own.
        var tid = _emailMessageRepository.GetTreadId( messageIds, session );

        if( string.IsNullOrEmpty( tid ) )
            tid = Guid.NewGuid().ToString();

        // Added after the lookup, so the message's own id takes part in the thread write but not
        // in finding the thread id.
        messageIds.Add( mailMessage.MessageId );

        if( _logger.IsEnabled( LogLevel.Trace ) )
            _logger.LogTrace( "Set thread {ThreadId} for messages {MessageIds}", tid, string.Join( ',', messageIds ) );

        _emailMessageRepository.UpdateTreadIdInMailbox( messageIds, tid, userEmailId, session );
        var list = _emailMessageRepository.GetThread( userEmailId, tid, session );

        // Thread-wide flags: if any member has attachments or is important, every member gets that
        // flag. Example: a thread of three where only one has attachments and none is important
        // gives all three HasThreadAttachments true, Important false and HasChildren true. A
        // thread of one gets HasChildren false.
        bool hasThreadAttachments = false;
        bool important = false;
        bool hasChildren = list.Count > 1;

        foreach( var msg in list )
        {
            if( msg.HasAttachments )
                hasThreadAttachments = true;

            if( msg.Important )
                important = true;
        }

        var edms = list.Select( m =>
                                    new EmailMessageData
                                    {
                                        Important = important,
                                        HasThreadAttachments = hasThreadAttachments,
                                        HasChildren = hasChildren,
                                        Id = m.Id
                                    } )
                       .ToList();

        // Only these three fields and the id are filled in the data objects, and the mask passed
        // alongside names exactly those fields.
        _emailMessageRepository.SaveData( edms,
                                          EmailMessageDataItems.Important
                                          | EmailMessageDataItems.HasThreadAttachments
                                          | EmailMessageDataItems.HasChildren,
                                          session
                                        );

        // Parent links are recomputed for the thread in this message's folder once the thread ids
        // are final.
        _emailMessageRepository.UpdateParent( tid, mailMessage.FolderId, session );
    }

    /// <summary>
    /// Session-less variant that merges the message with the ids it references and with its
    /// existing thread, writes one thread id, and copies thread-level flags between the message and
    /// its siblings. Nothing happens unless at least two non-blank ids remain after filtering, and
    /// messageIds must not be null. The message object itself is updated in place with ThreadId,
    /// ThreadCount and flags.
    /// </summary>
    public void UpdateThreads( EmailMessage   mailMessage,
                               List<string>   messageIds,
                               User           user )
    {
        ArgumentNullException.ThrowIfNull( mailMessage );

        _logger.LogWarning(
            "{Join};ThreadId:{MailMessageThreadId};{MailMessageId};HasAttachments:{MailMessageHasAttachments}",
            string.Join( ",", messageIds ),
            mailMessage.ThreadId,
            mailMessage.Id,
            mailMessage.HasAttachments );

        // Blank ids are dropped first. The result is a new list, so the caller's list is not
        // changed by the additions below.
        messageIds = messageIds.Where( x => !string.IsNullOrWhiteSpace( x ) ).ToList();

        if( messageIds.Count > 1 )
        {
            var items = new List<EmailMessage>();

            // A message without a thread id adopts one already held by the referenced messages, if
            // any.
            if( string.IsNullOrWhiteSpace( mailMessage.ThreadId ) )
            {
                mailMessage.ThreadId = _emailMessageRepository.GetTreadId( messageIds );
            }

            // The folder supplies the mailbox whose thread is read; a null folder aborts with
            // BadRequest.
            var folder = _emailFolderService.GetEmailFolder( mailMessage.FolderId, user );

            if( folder == null )
                throw new ApiException( ApiStatusCode.BadRequest, "Email folder can not be null" );

            if( !string.IsNullOrWhiteSpace( mailMessage.ThreadId ) )
            {
                // Existing thread members that carry a thread id are folded into the id list, and
                // duplicates and blanks are removed. The write below then covers the whole thread,
                // not only the directly referenced messages.
                var existsMessages = _emailMessageRepository.GetThread( folder.UserEmailId, mailMessage.ThreadId );

                messageIds.AddRange( existsMessages.Where( x => !string.IsNullOrWhiteSpace( x.ThreadId ) ).Select( x => x.MessageId ) );
                messageIds = messageIds.Distinct().Where( x => !string.IsNullOrWhiteSpace( x ) ).ToList();
            }

            // UpdateTreadId returns the thread id actually stored, which replaces the message's
            // own. The thread is then reread so the counts reflect that write.
            mailMessage.ThreadId = _emailMessageRepository.UpdateTreadId( messageIds, mailMessage.ThreadId, mailMessage.OwnerId );
            var list = _emailMessageRepository.GetThread( folder.UserEmailId, mailMessage.ThreadId );
            // ThreadCount excludes the message itself, so a reread thread of 3 gives 2.
            // HasChildren is set once the thread holds more than one message; a thread of 2
            // (ThreadCount 1) qualifies. It is never cleared here.
            mailMessage.ThreadCount = list.Count - 1;
            _logger.LogWarning( "{MailMessageThreadId};{MailMessageThreadCount}", mailMessage.ThreadId, mailMessage.ThreadCount);
            // HasThreadAttachments starts from the message's own flag and becomes true if any
            // thread member has attachments.
            mailMessage.HasThreadAttachments = mailMessage.HasAttachments;

            if( !mailMessage.HasAttachments )
            {
                if( list.Any( x=> x.HasAttachments ) )
                {
                    mailMessage.HasThreadAttachments = true;
                }
            }

            if( mailMessage.ThreadCount > 1 || list.Count > 1 )
            {
                mailMessage.HasChildren = true;
            }

            if( mailMessage.HasChildren )
            {
                // With children, the message takes the labels of the first thread member that has
                // any. It is important only when some member in the same folder is important, so
                // an important copy in another folder does not count.
                var lb = list.FirstOrDefault( e => e.Labels.FastAny() );

                if( lb != null )
                {
                    mailMessage.Labels = lb.Labels;
                }

                mailMessage.Important = list.Any( e => e.Important && e.FolderId == mailMessage.FolderId );
            }

            // Siblings take the message's HasChildren value, and take HasThreadAttachments only
            // when it is true, so a true flag on a sibling is never cleared. Siblings in the same
            // folder become children of this message through ParentId; those in other folders keep
            // their parent.
            if( list.Count > 0 )
            {
                foreach( var item in list )
                {
                    if( mailMessage.Id != item.Id )
                    {
                        if( mailMessage.HasThreadAttachments is {} hasThreadAttachments )
                        {
                            if( hasThreadAttachments )
                                item.HasThreadAttachments = mailMessage.HasThreadAttachments;
                        }

                        items.Add( item );
                        item.HasChildren = mailMessage.HasChildren;

                        if( mailMessage.FolderId == item.FolderId )
                        {
                            item.ParentId = mailMessage.Id;
                        }
                    }
                }
            }

            // Only a stored message (Id > 0) triggers a save of itself plus the modified siblings;
            // for an unsaved message the sibling changes stay in memory. NeedIndexing is false,
            // but SaveMessages still publishes the folder reconcile message.
            if( mailMessage.Id > 0 )
            {
                if( items.All( x => x.Id != mailMessage.Id ) )
                    items.Add( mailMessage );

                SaveMessages( new PersistEmailMessageRequest { Items = items, Source = nameof(UpdateThreads), NeedIndexing = false } );
            }

            // UpdateParent runs whenever a thread id exists, independently of the save above.
            if( !string.IsNullOrEmpty( mailMessage.ThreadId ) )
            {
                _emailMessageRepository.UpdateParent( mailMessage.ThreadId, mailMessage.FolderId );

                if(_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Parent id was changed {MailMessageFolderId}", mailMessage.FolderId);
            }
        }
    }

    /// <summary>
    /// Reads the owner from the repository instead of using message.OwnerId from the caller, and
    /// compares it to the mailbox's user. An unknown message id yields a null owner and therefore
    /// false.
    /// </summary>
    public bool CheckEmailAuthor( UserEmail email, EmailMessage message )
    {
        ArgumentNullException.ThrowIfNull( message );
        ArgumentNullException.ThrowIfNull( email );

        var ownerId = _emailMessageRepository.GetByIds( new List<long> { message.Id } )
                                             .FirstOrDefault()
                                             ?.OwnerId;

        if( ownerId == email.UserId )
            return true;

        return false;
    }

    /// <summary>
    /// Resolves the sending mailbox from the user and the From address, then delegates to the
    /// private Save. The other public overload adds a write-rights check and a mailbox match for
    /// existing messages.
    /// </summary>
    public void Save( EmailMessage message, User user, EmailFolderType folderType, ISessionContext session )
    {
        ArgumentNullException.ThrowIfNull( message );
        ArgumentNullException.ThrowIfNull( user );

        var email = _userEmailService.GetDefaultEmail( user, session, message.From?.Address );

        Save( message, user, folderType, email, session );
    }

    /// <summary>
    /// Entry point for a chosen mailbox. The user needs write access to it, and an existing message
    /// must sit in a folder of that same mailbox. GetMessage throws AccessDenied when the existing
    /// message is missing or not visible to the user.
    /// </summary>
    public void Save( EmailMessage message, User user, EmailFolderType folderType, long userEmailId, ISessionContext session )
    {
        ArgumentNullException.ThrowIfNull( message );
        ArgumentNullException.ThrowIfNull( user );

        var email = _userEmailService.GetUserEmail( userEmailId );

        if( !_userEmailService.HasRightsToEmail( email, user, AccessType.Write ) )
        {
            throw new ApiException( ApiStatusCode.AccessDenied, $"User {user.Id} does not have write access to email {userEmailId}" );
        }

        if( message.Id > 0 )
        {
            var existingMessage = GetMessage( message.Id, user );
            var ownerEmailId = _emailFolderService.GetFolder( existingMessage.FolderId, user, AccessType.Write ).UserEmailId;
            if( ownerEmailId != userEmailId )
            {
                throw new ApiException( ApiStatusCode.AccessDenied, $"Message {message.Id} does not belong to email {userEmailId}" );
            }
        }

        Save( message, user, folderType, email, session );
    }

    /// <summary>
    /// Shared save path. It stamps Date with the current UTC time, then either creates a new
    /// message (Id == 0) with its attachments and previews, or updates a draft and deletes the
    /// attachments the request no longer lists. The sender name is the mailbox owner's when the
    /// owner exists, so a user writing from another user's mailbox sends under the owner's name.
    /// </summary>
    private void Save( EmailMessage message, User user, EmailFolderType folderType, UserEmail email, ISessionContext session )
    {
        message.Date = _clock.UtcNow.UtcDateTime;
        // Provisional flag; for new messages it is recomputed after CreateAttachmentsList stores
        // or drops attachments.
        message.HasAttachments = message.Attachments?.Count > 0;

        var fn = user.Contact.GetFullName();

        if( email.UserId != user.Id )
        {
            var owner = _userService.Get( email.UserId, false );

            if( owner != null )
                fn = owner.Contact.GetFullName();
        }

        if( message.Id == 0 )
        {
            // Attachments are stored as files before size and flags are computed, because
            // CreateAttachmentsList can drop entries and sets Size on those it saves.
            CreateAttachmentsList( message, user );
            message.HasAttachments = message.Attachments.FastAny();
            // Size is an estimate built from character counts and attachment sizes; see
            // CalcMessageSize.
            message.Size = CalcMessageSize( message );
            message.MessageId = GenerateMessageId( email.Email );
            // A negative Uid marks a local message with no IMAP counterpart, and the current tick
            // count makes it differ between calls. GetSource, GetAttachments and MarkAsRead skip
            // IMAP for such Uids.
            message.Uid = -_clock.UtcNow.UtcDateTime.Ticks;
            // The message belongs to the mailbox owner, not necessarily the acting user;
            // CheckEmailAuthor compares against this later.
            message.OwnerId = email.UserId;
            message.WasRead = true;

            // The target special folder of the requested type, for example Draft or Sent, is
            // looked up within the mailbox; the message cannot be created without it.
            var ef = _emailFolderService.GetSpecialFolder( email.Id, folderType, session );

            if( ef == null )
                throw new ApiException( ApiStatusCode.NotFound, $"Special folder not found {email.Id} {email.Email} folderType:{folderType}" );

            message.FolderId = ef.Id;
            message.From = new EmailMessageAddress( email.Email ) { Name = fn };

            // Create writes the row, publishes it for indexing and recalculates folder counters.
            // Attachment rows are written after it, from the same message object.
            Create( message, session );
            _emailAttachmentRepository.Create( message, session );

            GeneratePreview( message.Attachments, session );
        }
        else
        {
            // Updates are allowed only when the stored owner equals the mailbox's user.
            if( !CheckEmailAuthor( email, message ) )
                throw new ApiException( ApiStatusCode.AccessDenied, $"User {email.UserId} is not an owner of the message" );

            // The message is placed into the special folder of the requested type, which moves it
            // when that differs from its current folder.
            message.FolderId = _emailFolderService.GetSpecialFolder( email.Id, folderType, session ).Id;

            // Messages kept in local outgoing folders get a negative Uid derived from their id;
            // see EnsureLocalUid.
            if( IsLocalOutgoingFolder( folderType ) )
            {
                EnsureLocalUid( message );
            }

            message.From = new EmailMessageAddress( email.Email ) { Name = fn };

            _emailMessageRepository.UpdateDraft( message, session );
            var exists = _emailAttachmentRepository.Get( message.Id );
            var deletedIds = new List<long>();
            var deletedFileIds = new List<long>();

            // Stored attachments missing from the request are deleted. Example: attachments 10 and
            // 11 are stored and the request lists 11 plus a new one, so 10 is deleted, along with
            // its file if it has one.
            foreach( var attachment in exists )
            {
                attachment.OwnerId = message.OwnerId;
                if( message.Attachments is null || !message.Attachments.Exists( x => x.Id == attachment.Id ) )
                {
                    deletedIds.Add( attachment.Id );

                    if( attachment.FileId.HasValue )
                        deletedFileIds.Add( attachment.FileId.Value );
                }
            }

            // Order matters: files go first, then previews, which are looked up by attachment id,
            // and only then the attachment rows. The metrics message is sent only when files were
            // removed.
            if( deletedIds.Count > 0 )
            {
                if( deletedFileIds.Count > 0 )
                {
                    _fileService.Delete( deletedFileIds, false, session );
                    _singleRmqBus.Publish( new CalcUserMetricsDocumentMessage { UserId = message.OwnerId } );
                }

                RemovePreview( deletedIds, session );

                _emailAttachmentRepository.Delete( deletedIds, session );
            }

            // Remaining and new attachments are written, previews are requested for any without
            // one, and the single message is republished for indexing.
            _emailAttachmentRepository.Update( message, session );

            GeneratePreview( message.Attachments, session );

            _singleRmqBus.Publish( new IndexingEmailMessage 
                                   { 
                                       Items = new List<EmailMessage>
                                                    {
                                                        message
                                                    }
                                   } );
        }
    }

    /// <summary>
    /// Requests previews for attachments that have a stored file but no preview link yet, with one
    /// bus message per attachment. Attachments without FileId are skipped, and a null or empty list
    /// returns at once.
    /// </summary>
    private void GeneratePreview( List<EmailMessageAttachment> attachments, ISessionContext session )
    {
        if( !attachments.FastAny() )
            return;

        var ids = attachments.Select( r => r.Id )
                             .ToList();

        var links = _filePreviewRepository.GetByEntityId( ids, EntityTypes.EmailAttachment, session )
                                          .ToList();

        foreach( var attach in attachments )
        {
            if( !links.Exists( r => r.EntityId == attach.Id ) )
            {
                if( attach.FileId.HasValue )
                    _singleRmqBus.Publish( new FileToCheckPreviewMessage
                    {
                        FileIds = new List<long> { attach.FileId.Value },
                        EntityIds = new List<long> { attach.Id },
                        EntityType = EntityTypes.EmailAttachment,
                        UserId = attach.OwnerId,
                        Height = 130,
                        Width = 230
                    } );
            }
        }
    }

    /// <summary>
    /// Deletes the preview files first, then the preview link rows for the attachments. In the
    /// reverse order the preview file ids could no longer be found.
    /// </summary>
    private void RemovePreview( List<long> attachmentIds, ISessionContext session )
    {
        var previewIds = _filePreviewRepository.GetByEntityId( attachmentIds, EntityTypes.EmailAttachment, session )
                                               .ToList()
                                               .Select( p => p.PreviewFileId )
                                               .ToList();

        _fileService.Delete( previewIds, false, session );
        _filePreviewRepository.Delete( attachmentIds, EntityTypes.EmailAttachment, session );
    }

    /// <summary>
    /// Builds an edited copy of a stored message: it loads the message with a rights check, then
    /// overlays the editable fields from the request. Lists are copied with ToList, so later
    /// changes to the request's lists do not reach the result. Nothing is saved here.
    /// </summary>
    public EmailMessage PrepareEditableMessage( EmailMessage message, User user )
    {
        ArgumentNullException.ThrowIfNull( message );
        ArgumentNullException.ThrowIfNull( user );

        if( message.Id <= 0 )
            throw new ApiException( ApiStatusCode.BadRequest, "Message must already be saved" );

        var current = GetMessage( message.Id, user, false );

        current.Subject = message.Subject;
        current.Body = message.Body;
        current.HtmlBody = message.HtmlBody;
        current.To = message.To?.ToList();
        current.Cc = message.Cc?.ToList();
        current.Bcc = message.Bcc?.ToList();
        current.Important = message.Important;
        current.Labels = message.Labels?.ToList();
        current.Attachments = NormalizeEditableAttachments( current, message.Attachments, user );

        return current;
    }

    /// <summary>
    /// Builds an unsaved message (no Id) from a request, copying attachment files when asked. The
    /// ids of files created along the way are returned, so the caller can remove them with
    /// CleanupPreparedFiles if its later steps fail. If preparation itself throws, they are removed
    /// here before rethrowing.
    /// </summary>
    public PreparedEmailMessage PrepareNewEditableMessage( EmailMessage message, User user, bool copyAttachmentFiles )
    {
        ArgumentNullException.ThrowIfNull( message );
        ArgumentNullException.ThrowIfNull( user );

        // Filled by PrepareNewAttachments as files are created, so on failure it still holds every
        // file made before the exception.
        var createdFileIds = new List<long>();

        try
        {
            var prepared = new EmailMessage
            {
                Subject = message.Subject,
                Body = message.Body,
                HtmlBody = message.HtmlBody,
                From = message.From is null
                           ? null
                           : new EmailMessageAddress( message.From.Address ) { Name = message.From.Name },
                To = message.To?.ToList(),
                Cc = message.Cc?.ToList(),
                Bcc = message.Bcc?.ToList(),
                Important = message.Important,
                Labels = message.Labels?.ToList(),
                Attachments = PrepareNewAttachments( message.Attachments, user, copyAttachmentFiles, createdFileIds )
            };

            return new PreparedEmailMessage( prepared, createdFileIds.AsReadOnly() );
        } catch( Exception )
        {
            CleanupPreparedFiles( createdFileIds );
            throw;
        }
    }

    /// <summary>
    /// Best-effort deletion of prepared file copies. Duplicates are removed and errors are logged,
    /// not thrown, so a cleanup failure inside the catch block above does not replace the original
    /// exception.
    /// </summary>
    public void CleanupPreparedFiles( IReadOnlyCollection<long> createdFileIds )
    {
        if( createdFileIds is null || createdFileIds.Count == 0 )
            return;

        try
        {
            _fileService.Delete( createdFileIds.Distinct().ToList(), true );
        } catch( Exception ex )
        {
            _logger.LogError( ex,
                              "Не удалось удалить копии файлов после ошибки подготовки шаблона. FileIds={FileIds}",
                              string.Join( ",", createdFileIds ) );
        }
    }

    /// <summary>
    /// Drops one message id from the cache; later GetMessage calls for it go to the repository.
    /// </summary>
    public void RemoveFromCache( long messageId )
    {
        _cacheMessage.Delete( messageId );
    }

    /// <summary>
    /// Turns request attachments into attachments for a new message; null input gives null and null
    /// entries are skipped. An entry without FileId is stored as a new private file in copy mode
    /// when it is a body part with content. Otherwise it is passed through with its stream, and
    /// with no stream it is rejected. An entry with FileId needs access rights and an existing
    /// file; it is then either referenced as is or copied into a new private file owned by the
    /// user.
    /// </summary>
    private List<EmailMessageAttachment> PrepareNewAttachments( List<EmailMessageAttachment> attachments,
                                                               User user,
                                                               bool copyAttachmentFiles,
                                                               List<long> createdFileIds )
    {
        if( attachments is null )
            return null;

        var result = new List<EmailMessageAttachment>( attachments.Count );

        foreach( var attachment in attachments.Where( x => x is not null ) )
        {
            // Copy mode stores only body parts; a non-body-part stream without FileId in copy mode
            // falls through to the rejection below.
            if( attachment.FileId is null )
            {
                if( copyAttachmentFiles && attachment.IsBodyPart && attachment.Stream is not null && attachment.Stream.Length > 0 )
                {
                    // Rewound before saving, since the stream may already have been read.
                    attachment.Stream.Position = 0;
                    var copied = _fileService.Save( new SaveFileServiceRequest
                    {
                        SkipSaveLocalStorage = true,
                        Item = new FileEntity
                        {
                            AccessModifier = (int)FileAccessModifier.Private,
                            Description = attachment.FileName,
                            Name = attachment.FileName,
                            Size = attachment.Stream.Length,
                            OwnerId = user.Id,
                            MimeType = attachment.MimeType
                        },
                        Stream = attachment.Stream,
                        User = user
                    } );

                    createdFileIds.Add( copied.Id );
                    result.Add( CopyAttachment( attachment, copied.Id ) );
                    continue;
                }

                // Without copying, the stream travels with the attachment and no file is created
                // yet.
                if( !copyAttachmentFiles && attachment.Stream is not null && attachment.Stream.Length > 0 )
                {
                    result.Add( CopyAttachment( attachment, null, attachment.Stream ) );
                    continue;
                }

                _logger.LogWarning( "Получено вложение без FileId и потока. UserId={UserId}; AttachmentId={AttachmentId}; CopyAttachmentFiles={CopyAttachmentFiles}",
                                  user.Id,
                                  attachment.Id,
                                  copyAttachmentFiles );
                throw new ApiException( ApiStatusCode.BadRequest, 51027, "Attachment must contain FileId or stream" );
            }

            var sourceFileId = attachment.FileId.Value;

            if( !_fileService.HasRights( sourceFileId, user ) )
            {
                _logger.LogWarning( "Нет прав на файл вложения. UserId={UserId}; AttachmentId={AttachmentId}; FileId={FileId}; CopyAttachmentFiles={CopyAttachmentFiles}",
                                  user.Id,
                                  attachment.Id,
                                  sourceFileId,
                                  copyAttachmentFiles );
                throw new ApiException( ApiStatusCode.AccessDenied, 51006, "User does not have access to the attachment file" );
            }

            var source = _fileService.GetEntity( sourceFileId );

            if( source is null )
            {
                _logger.LogWarning( "Доступный файл вложения не найден. UserId={UserId}; AttachmentId={AttachmentId}; FileId={FileId}; CopyAttachmentFiles={CopyAttachmentFiles}",
                                  user.Id,
                                  attachment.Id,
                                  sourceFileId,
                                  copyAttachmentFiles );
                throw new ApiException( ApiStatusCode.NotFound, 51001, "Attachment file not found" );
            }

            // Without copying, the new attachment points at the same file, and the source's name
            // and MIME type fill any gaps.
            if( !copyAttachmentFiles )
            {
                if( attachment.Id > 0 && _logger.IsEnabled( LogLevel.Debug ) )
                    _logger.LogDebug( "Нормализация вложения для нового сообщения. UserId={UserId}; AttachmentId={AttachmentId}; FileId={FileId}",
                                      user.Id,
                                      attachment.Id,
                                      sourceFileId );

                result.Add( CreateFileAttachment( attachment, source ) );
                continue;
            }

            // Copy mode duplicates the file content under the user's ownership, preferring the
            // request's names over the source's. The source stream is disposed in finally even
            // when Save throws, and ids already in createdFileIds stay there for cleanup.
            var stream = _fileService.GetStream( source.Id );

            try
            {
                var copied = _fileService.Save( new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = new FileEntity
                    {
                        AccessModifier = (int)FileAccessModifier.Private,
                        Description = attachment.FileName ?? source.Name,
                        Name = attachment.FileName ?? source.Name,
                        Size = source.Size,
                        OwnerId = user.Id,
                        MimeType = attachment.MimeType ?? source.MimeType
                    },
                    Stream = stream,
                    User = user
                } );

                createdFileIds.Add( copied.Id );

                result.Add( CreateFileAttachment( attachment, copied ) );
            }
            finally
            {
                stream?.Dispose();
            }
        }

        // One metrics recalculation is requested per call, and only when at least one file was
        // created.
        if( createdFileIds.Count > 0 )
        {
            _singleRmqBus.Publish( new CalcUserMetricsDocumentMessage { UserId = user.Id } );
        }

        return result;
    }

    /// <summary>
    /// Builds a fresh attachment with no Id, so it is treated as new, keeping name, types, size,
    /// Cid and the body-part flag. The stream is attached only when passed.
    /// </summary>
    private static EmailMessageAttachment CopyAttachment( EmailMessageAttachment source, long? fileId, Stream stream = null )
    {
        return new EmailMessageAttachment
        {
            FileId = fileId,
            FileName = source.FileName,
            MimeType = source.MimeType,
            ContentType = source.ContentType,
            Size = source.Size,
            Cid = source.Cid,
            IsBodyPart = source.IsBodyPart,
            Stream = stream
        };
    }

    /// <summary>
    /// New attachment bound to a stored file. Size always comes from the file, and the names fall
    /// back to the file's when the request leaves them null.
    /// </summary>
    private static EmailMessageAttachment CreateFileAttachment( EmailMessageAttachment source, FileEntity file )
    {
        return new EmailMessageAttachment
        {
            FileId = file.Id,
            FileName = source.FileName ?? file.Name,
            MimeType = source.MimeType ?? file.MimeType,
            ContentType = source.ContentType,
            Size = file.Size,
            Cid = source.Cid,
            IsBodyPart = source.IsBodyPart
        };
    }

    /// <summary>
    /// Reconciles the requested attachment list with those already stored for the message; a null
    /// request keeps the stored list unchanged. Entries with an Id must be stored attachments of
    /// this message and are returned as stored, once each. Stored attachments not mentioned are
    /// left out, and the later Save turns that into deletions. New entries need a FileId that the
    /// user can access and that exists.
    /// </summary>
    private List<EmailMessageAttachment> NormalizeEditableAttachments( EmailMessage message, List<EmailMessageAttachment> requestedAttachments, User user )
    {
        var existing = _emailAttachmentRepository.Get( message.Id );

        if( requestedAttachments is null )
            return existing;

        var existingById = existing.ToDictionary( x => x.Id );
        var usedIds = new HashSet<long>();
        var result = new List<EmailMessageAttachment>( requestedAttachments.Count );

        foreach( var attachment in requestedAttachments )
        {
            if( attachment is null )
                continue;

            if( attachment.Id > 0 )
            {
                // An Id belonging to another message is refused with AccessDenied, so attachments
                // cannot be pulled in from other messages by naming their ids.
                if( !existingById.TryGetValue( attachment.Id, out var existingAttachment ) )
                    throw new ApiException( ApiStatusCode.AccessDenied,
                                            $"Attachment {attachment.Id} does not belong to message {message.Id}" );

                // usedIds collapses repeats: a request listing attachment 7 twice returns it once.
                if( usedIds.Add( existingAttachment.Id ) )
                    result.Add( existingAttachment );

                continue;
            }

            if( attachment.FileId is null )
            {
                _logger.LogWarning( "Получено новое вложение без FileId. UserId={UserId}; MessageId={MessageId}; AttachmentId={AttachmentId}",
                                  user.Id,
                                  message.Id,
                                  attachment.Id );
                throw new ApiException( ApiStatusCode.BadRequest, 51027, "Attachment must contain FileId" );
            }

            var fileId = attachment.FileId.Value;

            if( !_fileService.HasRights( fileId, user ) )
            {
                _logger.LogWarning( "Нет прав на файл нового вложения. UserId={UserId}; MessageId={MessageId}; FileId={FileId}",
                                  user.Id,
                                  message.Id,
                                  fileId );
                throw new ApiException( ApiStatusCode.AccessDenied, 51006, "User does not have access to the attachment file" );
            }

            var file = _fileService.GetEntity( fileId );

            if( file is null )
            {
                _logger.LogWarning( "Доступный файл нового вложения не найден. UserId={UserId}; MessageId={MessageId}; FileId={FileId}",
                                  user.Id,
                                  message.Id,
                                  fileId );
                throw new ApiException( ApiStatusCode.NotFound, 51001, "Attachment file not found" );
            }

            // Size, and the name and MIME type where the request leaves them null, come from the
            // file.
            result.Add( new EmailMessageAttachment
            {
                FileId = file.Id,
                FileName = attachment.FileName ?? file.Name,
                MimeType = attachment.MimeType ?? file.MimeType,
                ContentType = attachment.ContentType,
                Size = file.Size,
                Cid = attachment.Cid,
                IsBodyPart = attachment.IsBodyPart
            } );
        }

        return result;
    }

    /// <summary>
    /// Gives a stored local message a negative Uid equal to minus its Id, unless it has no Id yet
    /// or its Uid is already negative. Example: Id 42 with Uid 1234 becomes Uid -42, while Id 42
    /// with Uid -5 stays -5. A Uid of 0 is also replaced.
    /// </summary>
    private static void EnsureLocalUid( EmailMessage message )
    {
        if( message.Id <= 0 || message.Uid < 0 )
            return;

        message.Uid = -message.Id;
    }

    /// <summary>
    /// Draft, Sent and Outbox are the folder types the update path of Save treats as local outgoing
    /// folders.
    /// </summary>
    private static bool IsLocalOutgoingFolder( EmailFolderType folderType )
    {
        return folderType is EmailFolderType.Draft or EmailFolderType.Sent or EmailFolderType.Outbox;
    }

    /// <summary>
    /// Loads a message by id, or by IMAP Uid within a folder, and enriches it for display with
    /// thread children, attachments, cid links and preview tasks. Attachments come from the
    /// database or, failing that, IMAP, and are deduplicated. The cache is checked before the
    /// database by id, and again once a Uid lookup has resolved the id; cached entries are returned
    /// after a rights check without enrichment. A request with neither id nor uid is BadRequest,
    /// and a miss is NotFound.
    /// </summary>
    public EmailMessage GetMessage( long? id, long? uid, long folderId, User user )
    {
        ArgumentNullException.ThrowIfNull( user );
        EmailMessage item;

        if( id.HasValue )
        {
            item = _cacheMessage[id.Value];

            if( item is not null )
            {
                if( !HasRights( user, item ) )
                    throw new ApiException( ApiStatusCode.AccessDenied, $"Does not have access rights user:{user.Id};message:{item.Id}" );

                return item;
            }

            // The id path also yields Uid and FolderId, which EnsureAttachmentsStored needs to
            // reach the IMAP copy.
            item = _emailMessageRepository.GetByIds(new List<long> { id.Value }, true ).FirstOrDefault();

            if( item is not null )
            {
                uid = item.Uid;
                folderId = item.FolderId;
            }
        }
        else if( uid.HasValue )
        {
            item = _emailMessageRepository.GetByExternalId( folderId, new List<long> { uid.Value } ).FirstOrDefault();
            id = item?.Id;
        }
        else
            throw new ApiException( ApiStatusCode.BadRequest );

        if( id.HasValue )
        {
            var cached = _cacheMessage[id.Value];

            if( cached is not null )
            {
                if( !HasRights( user, cached ) )
                    throw new ApiException( ApiStatusCode.AccessDenied, $"Does not have access rights user:{user.Id};message:{cached.Id}" );

                return cached;
            }
        }

        if( item is not null )
        {
            if( !HasRights( user, item ) )
                throw new ApiException( ApiStatusCode.AccessDenied, $"Does not have access rights user:{user.Id};message:{item.Id}" );

            var showThread = true;

            // The thread setting comes from the shared mailbox matching the user's own address,
            // otherwise from the first one; with none, threads are shown.
            var emails = _userEmailService.GetSharedEmails( user );
            var email = emails.FirstOrDefault( x => x.Email == user.Email ) ?? emails.FirstOrDefault();

            if( email is not null )
            {
                showThread = _emailFolderService.GetSettings( user, email.Id ).Struct.ShowThreads;
            }

            if( showThread )
            {
                FillThread( user, item );
            }

            // Attachments that are flagged but not loaded are read from the database.
            if( item.HasAttachments )
            {
                if( item.Attachments is null || !item.Attachments.FastAny() )
                    item.Attachments = GetEmailMessageAttachments( item.Id );
            }

            // Stored rows or IMAP are consulted in two cases: no attachments are flagged but an
            // HTML body is present, or attachments are flagged yet none were loaded.
            if( !item.HasAttachments && !StringHelper.IsNullOrEmpty( item.HtmlBody )
                || ( item.HasAttachments && item.Attachments.Count == 0 ) )
                EnsureAttachmentsStored( uid.Value, item );

            // Deduplication runs only when there are at least two attachments.
            if( item.Attachments?.Count > 1 )
                item.Attachments = AttachmentsHelper.RemoveDuplicates( item.Attachments );

            // Children from FillThread get the same cid rewriting and preview requests as the
            // message itself.
            if( item.Children is not null )
            {
                foreach( var m in item.Children )
                {
                    FillCidAttachments( m, user );
                    CreateTaskPreviewForAttachments( m, user );
                }
            }

            CreateTaskPreviewForAttachments( item, user );
            FillCidAttachments( item, user );

            return item;
        }

        throw new ApiException( ApiStatusCode.NotFound, $"Email message not found id={id}; folderId={folderId};uid={uid}" );
    }

    /// <summary>
    /// For attachments that lack a preview and whose type supports one, registers a user task and
    /// publishes one GenerateAttachmentPreviewMessage carrying their ids, the task, the mailbox,
    /// the Uid and the folder path. Nothing happens when no attachment qualifies or the folder
    /// cannot be read.
    /// </summary>
    private void CreateTaskPreviewForAttachments( EmailMessage emailMessage, User user )
    {
        ArgumentNullException.ThrowIfNull( emailMessage );

        var attachments = emailMessage.Attachments;

        if( attachments is null )
            return;

        var attachmentIds = attachments.Where( at => at.PreviewFileId is null
                                                     && FilePreviewService.IsPreviewAvailable( at.MimeType, at.FileName ) )
                                       .Select( at => at.Id )
                                       .ToList();

        if( attachmentIds.Any() )
        {
            var folder = _emailFolderService.GetEmailFolder( emailMessage.FolderId, user );

            if( folder is null )
                return;

            var task = _taskRepository.Save( new UserTask
            {
                Status = UserTaskStatus.Register,
                Type = UserTaskType.PreviewEmailAttachment,
                UserId = user.Id
            } );

            _singleRmqBus.Publish( new GenerateAttachmentPreviewMessage
            {
                EntityIds = attachmentIds,
                Task = task,
                UserEmailId = folder.UserEmailId,
                Uid = emailMessage.Uid,
                FolderPath = folder.Path
            } );
        }
    }

    /// <summary>
    /// Pass-through to the repository.
    /// </summary>
    public long GetMessageId( long folderId, long uid, long userId )
    {
        return _emailMessageRepository.GetMessageId( folderId, uid, userId );
    }

    /// <summary>
    /// Loads messages by id and keeps only those the user may see. With ignoreUser the filter is
    /// skipped and user may be null. An empty result is NotFound, whether the ids are missing or
    /// the rights are lacking.
    /// </summary>
    public List<EmailMessage> GetMessages( ICollection<long> ids, User user, bool ignoreUser = false )
    {
        if( !ignoreUser && user is null )
            throw new ApiException( ApiStatusCode.BadRequest, "User can not be null" );

        var items = _emailMessageRepository
                    .GetByIds(ids)
                    .Where( emailMessage => ignoreUser || HasRights( user, emailMessage ) )
                    .ToList();

        if( !items.FastAny() )
            throw new ApiException( ApiStatusCode.NotFound, "Messages not found" );

        return items;
    }

    /// <summary>
    /// Sets or clears the IMAP Seen flag for the given messages, or for a whole folder when ids is
    /// empty, then mirrors the change in the database. Returns false when there is nothing to do or
    /// the IMAP work fails; on success folder counters are recalculated and the whole message cache
    /// is cleared. Example: ids [5, 6] with folderId 0, both in folder 12, checks write rights on
    /// folder 12 and flags their positive Uids.
    /// </summary>
    public bool MarkAsRead( long[] ids, long folderId, User user, bool wasRead )
    {
        // No ids and no folder means there is nothing to mark.
        if( ids is null || ids.Length == 0 )
        {
            if( folderId == 0 )
                return false;
        }

        if( folderId > 0 && !_emailAccessRightsService.HasRightsToFolder( user, folderId, AccessType.Write ) )
            throw new ApiException( ApiStatusCode.AccessDenied, $"User does not have rights to email folder {folderId}" );

        List<UniqueId> uniqueIds = null;

        if( ids is { Length: > 0 } )
        {
            var messages = _emailMessageRepository.GetByIds( ids.ToList() );

            if( messages.Count == 0 )
                return false;

            if( folderId <= 0 )
            {
                folderId = messages[0].FolderId;

                if( !_emailAccessRightsService.HasRightsToFolder( user, folderId, AccessType.Write ) )
                    throw new ApiException( ApiStatusCode.AccessDenied, $"User does not have rights to email folder {folderId}" );
            }

            // Only messages with a positive Uid exist on the IMAP server; local ones change in the
            // database only. The cast to uint matches IMAP's 32-bit unique ids.
            uniqueIds = messages.Where( x => x.Uid > 0 ).Select( x => new UniqueId( ( uint ) x.Uid ) ).ToList();
        }

        // byFolder is fixed before the callback fills uniqueIds, so it still tells whether the
        // whole folder was requested.
        var byFolder = uniqueIds is null;

        try
        {
            _emailFolderService.Run( imapFolder =>
            {
                imapFolder.Open( FolderAccess.ReadWrite );

                // For a whole folder, the uids are fetched from the open folder.
                uniqueIds ??= GetMessageUids( imapFolder );

                // The database is updated inside the callback, after the IMAP flag change, so a
                // failed IMAP call leaves the stored state untouched.
                if( wasRead )
                    imapFolder.AddFlags( uniqueIds, MessageFlags.Seen, true );
                else
                    imapFolder.RemoveFlags( uniqueIds, MessageFlags.Seen, false );

                if( byFolder )
                {
                    _emailMessageRepository.MarkFolderAsRead( user.Id, folderId, wasRead );
                }
                else
                {
                    _emailMessageRepository.MarkAsRead( user.Id, ids, wasRead );
                }
            }, user, folderId );
        } catch( Exception ex )
        {
            // Failures are logged and reported as false; counters and cache are then left as they
            // were.
            _logger.LogError( ex,
                              "MarkAsRead failed: folderId={FolderId};ids={Ids};wasRead={WasRead};{EMessage}",
                              folderId,
                              ids is null ? "all" : string.Join( ',', ids ),
                              wasRead,
                              ex.Message );

            return false;
        }

        // Counters are recalculated for one folder only: the passed folder, or the first message's
        // folder when none was passed.
        SafeRecalcCounters( folderId );
        ClearCache();
        return true;
    }

    /// <summary>
    /// Fetching from index 0 to -1 asks MailKit for every message in the folder, requesting only
    /// unique ids.
    /// </summary>
    private static List<UniqueId> GetMessageUids( IMailFolder folder )
    {
        var items = folder.Fetch( 0, -1, MessageSummaryItems.UniqueId ).Select( r => r.UniqueId ).ToList();
        return items;
    }

    /// <summary>
    /// Makes sure a message's attachments are known. When the message is not flagged but attachment
    /// rows exist, those rows are used and the flag is persisted, without contacting IMAP.
    /// Otherwise the message is fetched from IMAP and its attachments extracted. If any are found,
    /// they are saved, the flag is persisted and their streams are released, so the returned
    /// message holds no content streams.
    /// </summary>
    private void EnsureAttachmentsStored( long uid, EmailMessage emailMessage )
    {
        if( !emailMessage.HasAttachments )
        {
            var urAttachments = GetEmailMessageAttachments( emailMessage.Id );

            if( urAttachments.FastAny() )
            {
                emailMessage.Attachments = urAttachments;
                SaveHasAttachments( emailMessage );
                return;
            }
        }

        FillAttachment( uid, emailMessage.FolderId, emailMessage );

        if( emailMessage.Attachments is null || !emailMessage.Attachments.FastAny() )
            return;

        _emailMessageRepository.Save( emailMessage.Attachments );
        SaveHasAttachments( emailMessage );

        foreach( var attachment in emailMessage.Attachments )
            attachment.Stream = null;
    }

    /// <summary>
    /// Sets the flag in memory and stores only HasAttachments for the message, outside any session.
    /// </summary>
    private void SaveHasAttachments( EmailMessage emailMessage )
    {
        emailMessage.HasAttachments = true;

        var storageData = new EmailMessageData { Id = emailMessage.Id, HasAttachments = true };

        _emailMessageRepository.SaveData( new List<EmailMessageData> { storageData },
                                          EmailMessageDataItems.HasAttachments,
                                          null );
    }

    private List<EmailMessageAttachment> GetEmailMessageAttachments( long id )
    {
        return _emailMessageRepository.GetEmailMessageAttachments( new List<long> { id } );
    }

    /// <summary>
    /// Opens a dedicated IMAP client for the folder's mailbox, reads the message by Uid in
    /// read-only mode and extracts its attachments into m. Folders without a path are skipped. All
    /// errors are logged and swallowed, so GetMessage still returns the message when IMAP fails.
    /// </summary>
    private void FillAttachment( long uid, long folderId, EmailMessage m )
    {
        try
        {
            var f = _emailFolderRepository.GetById( folderId );

            if( !string.IsNullOrEmpty( f.Path ) )
            {
                var email = _userEmailService.GetUserEmail( f.UserEmailId );

                using var client = _imapServiceProvider.GetClient( email );

                var mailFolder = client.GetFolder( f.Path );

                mailFolder.Open( FolderAccess.ReadOnly );

                var summary = mailFolder.GetMessage( new UniqueId( ( uint ) uid ) );

                AttachmentsHelper.ExtractAttachments( summary, m, false );
            }
        } catch( Exception e )
        {
            _logger.LogError( e, "{EMessage}", e.Message );
        }
    }

    /// <summary>
    /// Brings content ids to one comparable form. It trims, strips one pair of angle brackets, cuts
    /// at the first '@' unless that is the first character, then applies ToLowerInvariantLocal.
    /// Example: ' &lt;img01@host&gt; ' and 'img01@other' both become 'img01' before the last step.
    /// Blank input is returned unchanged.
    /// </summary>
    private static string NormalizeCid( string cid )
    {
        if( string.IsNullOrWhiteSpace( cid ) )
            return cid;

        cid = cid.Trim();

        if( cid.StartsWith( '<' ) && cid.EndsWith( '>' ) )
            cid = cid[ 1..^1 ];

        var at = cid.IndexOf( '@' );

        if( at > 0 )
            cid = cid[ ..at ];

        return cid.ToLowerInvariantLocal();
    }

    /// <summary>
    /// Rewrites cid: references in the HTML body to the internal URLs of permanent read links to
    /// the attachment files. Runs only when there is an HTML body and at least one attachment with
    /// a Cid.
    /// </summary>
    private void FillCidAttachments( EmailMessage emailMessage, User user )
    {
        if( string.IsNullOrEmpty( emailMessage?.HtmlBody ) )
            return;

        if( emailMessage.Attachments is null || !emailMessage.Attachments.FastAny() )
            return;

        var cidMap = new Dictionary<string, EmailMessageAttachment>();

        foreach( var attachment in emailMessage.Attachments )
        {
            if( string.IsNullOrEmpty( attachment.Cid ) )
                continue;

            var key = NormalizeCid( attachment.Cid );
            // TryAdd keeps the first attachment for each normalized cid; later ones with the same
            // key are ignored.
            cidMap.TryAdd( key, attachment );
        }

        if( cidMap.Count == 0 )
            return;

        // The whole match, including the 'cid:' prefix, is replaced, so src="cid:img01@host"
        // becomes src="<url>". Unknown cids, and attachments with no resolvable file, keep their
        // original text.
        emailMessage.HtmlBody = CidRegex.Replace( emailMessage.HtmlBody,
                                                 match =>
                                                 {
                                                     var cid = NormalizeCid( match.Groups[ "cid" ].Value );

                                                     if( !cidMap.TryGetValue( cid, out var attachment ) )
                                                         return match.Value;

                                                     if( !attachment.FileId.HasValue )
                                                     {
                                                         // An attachment without FileId is resolved through a
                                                         // stored attachment with the same Hash, and the
                                                         // found FileId is set on this in-memory attachment.
                                                         attachment.FileId = _emailMessageRepository.GetEmailMessageAttachments( attachment.Hash )?.FileId;
                                                     }

                                                     if( !attachment.FileId.HasValue )
                                                         return match.Value;

                                                     var url = string.Empty;
                                                     // An existing permanent link for this user and file
                                                     // is reused; otherwise a permanent read link is
                                                     // created. Once a link exists, later renderings do
                                                     // not add new ones.
                                                     var link = _linkItemRepository
                                                         .GetLinks( new List<long> { attachment.FileId.Value },
                                                                    EntityTypes.File,
                                                                    user.Id,
                                                                    new List<LinkLifeTimeType> { LinkLifeTimeType.Permanent } )
                                                         .FirstOrDefault();

                                                     if( link is not null )
                                                     {
                                                         url = _linkService.GetMapLink( link ).InternalUrl;
                                                     }
                                                     else
                                                     {
                                                         url = _linkService
                                                               .CreateLink( new LinkItem
                                                                            {
                                                                                EntityId = attachment.FileId.Value,
                                                                                LifeTime = LinkLifeTimeType.Permanent,
                                                                                AccessType = AccessType.Read,
                                                                                EntityType = EntityTypes.File
                                                                            }, user )
                                                               .InternalUrl;
                                                     }

                                                     return url ?? "";
                                                 } );
    }

    /// <summary>
    /// Loads all messages of the thread in the message's mailbox as Children, then loads their
    /// attachments in one query. Each child gets its deduplicated attachments, and if the message
    /// itself is among them it gets the same list. Children without stored attachments keep what
    /// the thread query returned. Messages without a thread id are left unchanged.
    /// </summary>
    private void FillThread( User user, EmailMessage emailMessage )
    {
        if( !string.IsNullOrWhiteSpace( emailMessage.ThreadId ) )
        {
            var folder = _emailFolderService.GetEmailFolder( emailMessage.FolderId, user );

            if( folder is null )
                throw new ApiException( ApiStatusCode.BadRequest, "Email folder can not be null" );

            emailMessage.Children = _emailMessageRepository.GetThread( folder.UserEmailId, emailMessage.ThreadId );

            if( emailMessage.Children is not null && emailMessage.Children.FastAny() )
            {
                // Maps each child by id so each group of attachments finds its message; a repeated
                // id keeps the later entry.
                var dict = new Dictionary<long, EmailMessage>();

                foreach( var m in emailMessage.Children )
                    dict[ m.Id ] = m;

                var ids = emailMessage.Children.Select( x => x.Id ).ToList();

                // Load all attachments in a single query, grouped by MessageId
                var allAttachments = _emailMessageRepository.GetEmailMessageAttachments( ids );

                foreach( var byMessage in allAttachments.GroupBy( x => x.MessageId ).ToList() )
                {
                    var msgId = byMessage.Key;
                    var atts = AttachmentsHelper.RemoveDuplicates( byMessage.ToList() );

                    if( dict.TryGetValue( msgId, out var m ) )
                        m.Attachments = atts;

                    if( emailMessage.Id == msgId )
                        emailMessage.Attachments = atts;
                }
            }
        }
    }

    /// <summary>
    /// Turns the attachments of a new message into stored files and drops any it cannot store;
    /// attachments with a FileId are always kept. For a reply, attachments without FileId are
    /// either kept as inline parts of the original or copied from the original MIME message by file
    /// name. For other messages, only body parts with content are stored. One metrics recalculation
    /// is requested when any file was created.
    /// </summary>
    private void CreateAttachmentsList( EmailMessage message, User user )
    {
        var hasNewFile = false;

        if( message.ReplyToId is { } id )
        {
            // The replied-to message is loaded with a rights check, and its MIME is fetched from
            // IMAP once for all attachments.
            var lt = GetMessage( id, user, false );
            var mime = GetMimeMessage( lt.Uid, lt.FolderId, user );

            if( message.Attachments is not null )
            {
                var list = new List<EmailMessageAttachment>();

                foreach( var at in message.Attachments )
                {
                    if( at.FileId is not null )
                    {
                        list.Add( at );
                        continue;
                    }

                    // Inline parts of the original are kept without a stored file.
                    if( ShouldPreserveReplyInlineAttachment( at, mime, message.HtmlBody ) )
                    {
                        list.Add( at );
                        continue;
                    }

                    if( !string.IsNullOrEmpty( at.FileName ) && mime is not null )
                    {
                        // Inline parts are excluded here, so a named attachment is matched to a
                        // regular attachment of the original; unmatched entries are dropped.
                        var part = FindMimePart( mime, at, false );

                        if( part is not null )
                        {
                            // The part's content is copied to a memory stream and rewound so Save
                            // reads it from the start; Size is then taken from its length.
                            var ms = AttachmentsHelper.GetMemoryStream( part );
                            ms.Position = 0;
                            var file = new FileEntity
                            {
                                AccessModifier = (int)FileAccessModifier.Private,
                                Description = at.FileName,
                                Name = at.FileName,
                                Size = ms.Length,
                                OwnerId = user.Id,
                                MimeType = part.ContentType.MimeType
                            };

                            file = _fileService.Save( new SaveFileServiceRequest
                            {
                                SkipSaveLocalStorage = true,
                                Item = file,
                                Stream = ms,
                                User = user
                            } );

                            at.FileId = file.Id;
                            at.Size = ms.Length;
                            list.Add( at );
                            hasNewFile = true;
                        }
                    }
                }

                message.Attachments = list;
            }
        } else if( message.Attachments is not null )
        {
            var list = new List<EmailMessageAttachment>();

            foreach( var at in message.Attachments )
            {
                if( at.FileId is not null )
                {
                    list.Add( at );
                    continue;
                }

                // Outside replies, only body parts carrying content are stored; entries without
                // FileId or content are dropped.
                if( at.IsBodyPart && at.Stream is not null && at.Stream.Length > 0 )
                {
                    at.Stream.Position = 0;
                    var file = new FileEntity
                    {
                        AccessModifier = (int)FileAccessModifier.Private,
                        Description = at.FileName,
                        Name = at.FileName,
                        Size = at.Stream.Length,
                        OwnerId = user.Id,
                        MimeType = at.MimeType
                    };

                    file = _fileService.Save( new SaveFileServiceRequest
                    {
                        SkipSaveLocalStorage = true,
                        Item = file,
                        Stream = at.Stream,
                        User = user
                    } );

                    at.FileId = file.Id;
                    at.Size = at.Stream.Length;
                    list.Add( at );
                    hasNewFile = true;
                }
            }

            message.Attachments = list;
        }

        if( hasNewFile )
        {
            _singleRmqBus.Publish( new CalcUserMetricsDocumentMessage { UserId = user.Id } );
        }
    }

    /// <summary>
    /// True when the attachment matches an inline part of the original. Inline-ness is judged
    /// against the new HTML body, or against the original's HTML when the new one is blank.
    /// </summary>
    private bool ShouldPreserveReplyInlineAttachment( EmailMessageAttachment attachment, MimeMessage mime, string htmlBody )
    {
        var mimePart = FindMimePart( mime, attachment );
        var referenceHtml = !string.IsNullOrWhiteSpace( htmlBody )
            ? htmlBody
            : mime?.HtmlBody;

        return IsInlineMimePart( mimePart, referenceHtml );
    }

    /// <summary>
    /// Finds the body part of a MIME message that corresponds to an attachment. A normalized Cid
    /// match wins, unless inline parts are excluded and that part is inline. Otherwise the search
    /// falls back to the first part whose file name, content-type name or disposition file name
    /// equals the attachment's file name exactly. Returns null for a null message, a null
    /// attachment or no match.
    /// </summary>
    public MimePart FindMimePart( MimeMessage mime, EmailMessageAttachment attachment, bool includeInlineParts = true )
    {
        if( mime?.BodyParts is null || attachment is null )
            return null;

        var attachmentCid = NormalizeCid( attachment.Cid );
        var mimeParts = mime.BodyParts.OfType<MimePart>().ToArray();

        if( !string.IsNullOrWhiteSpace( attachmentCid ) )
        {
            var partByCid = mimeParts.FirstOrDefault( part => string.Equals( NormalizeCid( part.ContentId ),
                                                                             attachmentCid,
                                                                             StringComparison.OrdinalIgnoreCase ) );

            if( partByCid is not null && ( includeInlineParts || !IsInlineMimePart( partByCid, mime.HtmlBody ) ) )
                return partByCid;
        }

        return mimeParts.FirstOrDefault( part =>
                                         {
                                             if( !includeInlineParts && IsInlineMimePart( part, mime.HtmlBody ) )
                                                 return false;

                                             return part.FileName == attachment.FileName
                                                    || part.ContentType.Name == attachment.FileName
                                                    || part.ContentDisposition?.FileName == attachment.FileName;
                                         } );
    }

    /// <summary>
    /// A part counts as inline when the HTML references its Content-Id through cid:, or when its
    /// disposition is 'inline' in any letter case. A null part is not inline.
    /// </summary>
    private static bool IsInlineMimePart( MimePart part, string htmlBody )
    {
        if( part is null )
            return false;

        if( HtmlContainsCidReference( htmlBody, part.ContentId ) )
            return true;

        if( part.ContentDisposition is not null
            && string.Equals( part.ContentDisposition.Disposition, @"inline", StringComparison.OrdinalIgnoreCase ) )
            return true;

        return false;
    }

    /// <summary>
    /// Scans every cid: reference in the HTML and compares normalized values, ignoring case.
    /// Example: a body with src="cid:IMG01@x" matches Content-Id '&lt;img01@y&gt;', since both
    /// reduce to img01 apart from case.
    /// </summary>
    private static bool HtmlContainsCidReference( string htmlBody, string cid )
    {
        if( string.IsNullOrWhiteSpace( htmlBody ) || string.IsNullOrWhiteSpace( cid ) )
            return false;

        var normalizedCid = NormalizeCid( cid );

        if( string.IsNullOrWhiteSpace( normalizedCid ) )
            return false;

        foreach( Match match in CidRegex.Matches( htmlBody ) )
        {
            if( string.Equals( NormalizeCid( match.Groups[ "cid" ].Value ),
                               normalizedCid,
                               StringComparison.OrdinalIgnoreCase ) )
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fetches the full MIME message by Uid from the folder's IMAP mailbox, read-only. The Uid is
    /// cast to uint, so callers pass the positive Uid of a server message.
    /// </summary>
    public MimeMessage GetMimeMessage( long uid, long folderId, User user )
    {
        return _emailFolderService.Execute( folder =>
                                            {
                                                folder.Open( FolderAccess.ReadOnly );

                                                var summary = folder.GetMessage( new UniqueId( ( uint ) uid ) );

                                                return summary;
                                            }, user, folderId );
    }

    /// <summary>
    /// Returns the raw MIME bytes of a message as stored on the IMAP server. Local messages with a
    /// Uid of zero or less, and messages the server does not return, give null. The lookup throws
    /// AccessDenied when the message is missing or not visible.
    /// </summary>
    public byte[] GetSource( long id, User user )
    {
        var message = GetMessage( id, user );

        if( message.Uid <= 0 )
            return null;

        var mimeMessage = GetMimeMessage( message.Uid, message.FolderId, user );

        if( mimeMessage is null )
            return null;

        using var ms = new MemoryStream();
        mimeMessage.WriteTo( ms );
        return ms.ToArray();
    }

    /// <summary>
    /// Plain lookup without cache or enrichment. With ignoreUser it returns the row, or null,
    /// unchecked. Otherwise a null user, a missing message and missing rights all raise
    /// AccessDenied, so a caller cannot tell absence from denial.
    /// </summary>
    public EmailMessage GetMessage( long id, User user, bool ignoreUser = false )
    {
        var emailMessage = _emailMessageRepository.GetByIds( new List<long> { id } ).FirstOrDefault();

        if( ignoreUser )
            return emailMessage;

        if( user is null )
            throw new ApiException( ApiStatusCode.AccessDenied, $"User can not be null {id}" );

        if( emailMessage is null || !HasRights( user, emailMessage ) )
            throw new ApiException( ApiStatusCode.AccessDenied, $"Message not found {id}" );

        return emailMessage;
    }

    /// <summary>
    /// The owner always has rights; anyone else needs the folder rights check to return a result.
    /// Every caller in this class uses the default AccessType.None.
    /// </summary>
    private bool HasRights( User user, EmailMessage emailMessage, AccessType accessType = AccessType.None )
    {
        if( emailMessage.OwnerId == user.Id )
            return true;

        return _emailFolderService.CheckRights( emailMessage.FolderId, user, accessType ) is not null;
    }

    /// <summary>
    /// Returns one attachment's content by file name, or all attachments as a zip when the name is
    /// empty. Server messages (Uid &gt; 0) are read from IMAP first. If that yields nothing, or the
    /// message is local, stored attachment rows with a file are searched by exact name and returned
    /// with a file stream. Returns null when nothing matches.
    /// </summary>
    public EmailMessageAttachment GetAttachments( long id, long folderId, User user, string fileName )
    {
        var emailMessage = GetMessage( id, user );
        EmailMessageAttachment attachment = null;

        if( emailMessage.Uid > 0 )
        {
            attachment = _emailFolderService.Execute( imapFolder =>
                                                      {
                                                          imapFolder.Open( FolderAccess.ReadOnly );
                                                          var uniqueId = new UniqueId( ( uint ) emailMessage.Uid );
                                                          var mimeMessage = imapFolder.GetMessage( uniqueId );

                                                          if( string.IsNullOrEmpty( fileName ) )
                                                              return GetZipEmailMessageAttachment( new MemoryStream(), mimeMessage, uniqueId );

                                                          foreach( var attachment in mimeMessage.Attachments )
                                                          {
                                                              var part = attachment as MimePart;

                                                              // Only attachments with a Content-Disposition are
                                                              // candidates; the name may match the part's file
                                                              // name, the content-type name or the disposition
                                                              // file name.
                                                              if( attachment.ContentDisposition is not null )
                                                                  if( part?.FileName == fileName || attachment.ContentType.Name == fileName || attachment.ContentDisposition.FileName == fileName )
                                                                  {
                                                                      var ms = AttachmentsHelper.GetMemoryStream( attachment );

                                                                      return new EmailMessageAttachment
                                                                      {
                                                                          Stream = ms,
                                                                          FileName = fileName,
                                                                          MimeType = attachment.ContentType.MimeType
                                                                      };
                                                                  }
                                                          }

                                                          return null;
                                                      }, user, emailMessage.FolderId );
        }

        // Fallback for local messages and for names not found on the server.
        if( attachment is null )
        {
            var atts = _emailMessageRepository.GetEmailMessageAttachments( new List<long> { emailMessage.Id } );

            foreach( var at in atts )
            {
                if( at.FileName == fileName )
                {
                    if( at.FileId is not null )
                    {
                        var stream = _fileService.GetStream( at.FileId.Value );
                        at.Stream = stream;
                        return at;
                    }
                }
            }
        }

        return attachment;
    }

    /// <summary>
    /// Returns base64 previews for the attachments that already have a preview file; attachments
    /// without one are omitted rather than reported as pending. Previews are fetched one after
    /// another, and the session is disposed after the loop.
    /// </summary>
    public async Task<List<AttachmentPreviewResponse>> GetPreviewAttachments( List<long> attachmentIds, User user )
    {
        using var session = _sessionProvider.Get(null);
        var attachments = _emailMessageRepository.GetAttachments( attachmentIds, session );
        var result = new List<AttachmentPreviewResponse>();

        foreach( var attach in attachments )
        {
            if( attach.PreviewFileId.HasValue )
            {
                var base64 = Convert.ToBase64String( await _documentService.GetFilePreview( attach.PreviewFileId.Value, user ).ConfigureAwait( false ) );
                result.Add( new AttachmentPreviewResponse { Base64 = base64, Id = attach.Id, Status = FilePreviewStatus.Success } );
            }
        }

        return result;
    }

    private static EmailMessageAttachment GetZipEmailMessageAttachment( MemoryStream memoryStream, MimeMessage message, UniqueId uniqueId )
    {
        // leaveOpen is true so the returned memory stream survives disposal of the archive.
        // Position is reset after the using block, once the archive has written its central
        // directory on dispose.
        using( var l = new ZipArchive( memoryStream, ZipArchiveMode.Create, true ) )
        {
            // Each attachment becomes one entry named by its content-type name, or by a new GUID
            // when that is empty; entries with equal names are all added.
            foreach( var a in message.Attachments )
            {
                var fileName = a.ContentType.Name;

                if( string.IsNullOrEmpty(fileName) )
                {
                    fileName = $"{Guid.NewGuid()}";
                }

                var ms = AttachmentsHelper.GetMemoryStream( a );

                using( var f = l.CreateEntry( fileName ).Open() )
                {
                    ms.CopyTo( f );
                }
            }
        }

        memoryStream.Position = 0;

        // The zip is named after the message's unique id, so Uid 812 gives 812.zip.
        return new EmailMessageAttachment
        {
            Stream = memoryStream,
            FileName = $"{uniqueId}.zip",
            MimeType = "application/zip"
        };
    }

    /// <summary>
    /// Queues clones of the messages for indexing, tagged with the source SaveMessages. Bus errors
    /// are logged and swallowed, so the callers' saves stand.
    /// </summary>
    private void Publish( List<EmailMessage> emailMessages )
    {
        try
        {
            _singleRmqBus.Publish( new IndexingEmailMessage
            {
                Items = emailMessages.Select( x => x.Clone() )
                                     .ToList(),
                Source = "SaveMessages"
            } );
        } catch( Exception e )
        {
            _logger.LogError( e, "{EMessage}", e.Message );
        }
    }

    /// <summary>
    /// Counter recalculation failures are logged, never thrown, so they cannot fail a save or a
    /// read-flag change.
    /// </summary>
    private void SafeRecalcCounters( params long[] folderIds )
    {
        try
        {
            _emailMessageRepository.RecalcFolderCounters( folderIds );
        } catch( Exception e )
        {
            _logger.LogError( e, "RecalcFolderCounters failed" );
        }
    }

    /// <summary>
    /// Writes the message in the caller's session, then queues it for indexing and recalculates its
    /// folder's counters. Indexing and counter failures are only logged.
    /// </summary>
    public void Create( EmailMessage item, ISessionContext sessionContext )
    {
        _emailMessageRepository.Create( item, sessionContext );
        Publish( new List<EmailMessage> { item } );
        SafeRecalcCounters( item.FolderId );
    }

    /// <summary>
    /// Approximate size: the character counts of subject, HTML body and plain body plus the summed
    /// attachment sizes, with null parts counting as zero. Example: a subject of 10 characters,
    /// HTML of 200, no plain body and attachments of 1000 and 500 give 1710.
    /// </summary>
    private static long CalcMessageSize( EmailMessage message )
    {
        var attachmentSize = message.Attachments.FastAny() ? message.Attachments.Sum( x => x.Size ) : 0;

        return ( message.Subject?.Length ?? 0 ) + ( message.HtmlBody?.Length ?? 0 ) + ( message.Body?.Length ?? 0 ) +
               attachmentSize;
    }

    /// <summary>
    /// Builds a new Message-ID from a GUID and the address's domain. It uses unknown.org when the
    /// address has no '@' followed by text. Each call yields a different id.
    /// </summary>
    private string GenerateMessageId( string email )
    {
        var match = _domainRegex.Match( email );

        if( match.Success )
            return $"{Guid.NewGuid()}@{match.Value}";

        return $"{Guid.NewGuid()}@unknown.org";
    }

    /// <summary>
    /// Drops every cached message; MarkAsRead calls it after changing read flags.
    /// </summary>
    private void ClearCache()
    {
        _cacheMessage.Clear();
    }

    /// <summary>
    /// Releases the bus and the message cache held by this instance.
    /// </summary>
    public void Dispose()
    {
        _singleRmqBus?.Dispose();
        _cacheMessage?.Dispose();
    }
}
