/*
 * Implements ILocalLinkService, which handles external and internal links to documents,
 * directories, files, mail attachments and projects. GenerateLink and EditLink check URL type,
 * sharing rules and prohibiting policies before saving a LinkItem through the link or short-link
 * service. GenerateLink may instead run a DLP/AV scan and store the request as a
 * FileSharePendingEntity, returning a "pending" model with no URL. The other public methods serve
 * an opened link. They check link lifetime and rights by entity type, build info responses, stream
 * content, share the linked entity with the caller, or log the link owner in with auth and device
 * cookies.
 */
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.iCalendar.CalDav.Server.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Models.Links;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Сервис локальных ссылок
/// </summary>
public sealed class LocalLinkService(
    ILocalDocumentService localDocumentService, IDocumentService documentService, IProjectService projectService,
    IDirectoryService directoryService, IEmailService emailService, ILinkService linkService, ISharedService sharedService,
    IMessageSettingsService messageSettingsService, IRegistrationManager registrationManager, IUserRepository userRepository,
    ICsCryptoStorageService cryptoStorageService, IDocumentDirectoryRepository documentDirectoryRepository, IFileService fileService,
    ILinkItemRepository linkItemRepository, IFileDlpProcessingService fileDlpProcessingService, IFileSharePendingRepository fileSharePendingRepository,
    ISingleRmqBus singleRmqBus, IEmailMessageService emailMessageService, IShortLinkService shortLinkService,
    IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService, ILogger<LocalLinkService> logger,
    IAuthTokenService authTokenService, IDeviceManager deviceManager) : ILocalLinkService
{
    /// <inheritdoc />
    public LinkDataModel GenerateLink(GenerateLinkRequest request, User currentUser)
    {
        // Only request is null-checked; currentUser may be null for an anonymous caller who
        // supplies a Uid, and the rest of the method passes it on with null-conditional access.
        ArgumentNullException.ThrowIfNull(request);
        // Rejects any URL type other than the three accepted values before any lookup or write
        // happens.
        ValidateUrlType(request.UrlType);

        if (currentUser == null && string.IsNullOrEmpty(request?.Uid))
        {
            throw new ApiException(ApiStatusCode.InvalidState);
        }

        // Labels are documents whose Type is a label; they and unknown or inaccessible ids are
        // refused here, before the existing-link lookup or any DLP work.
        if (request.Type == EntityTypes.Document)
        {
            var doc = localDocumentService.Get(
                          new DocumentRequestModel { Ids = [request.Id] },
                          currentUser)
                      .FirstOrDefault();
            if (doc == null) throw new ApiException(ApiStatusCode.NotFound, "Document not found");
            if (doc.Type.IsLabel()) throw new ApiException(ApiStatusCode.InvalidState, "Cannot create a link for a label");
        }

        // If a link already exists under the request's Uid, its stored LifeTime and AccessType win
        // over the request values; the request values only apply to a new link.
        var existLink = linkService.GetLink(request.Uid);
        var lifeTime = existLink?.LifeTime ?? request.LifeTime;
        var access = existLink?.AccessType ?? request.AccessType;

        var validDate = request.ExpirationDate;
        // Only documents and directories go through the external-link rules and policy check.
        // Other entity types skip straight to the expiration and DLP steps.
        switch (request.Type)
        {
            case EntityTypes.Document:
            case EntityTypes.Directory:
                // The rule check uses the request's own ExpirationDate and AccessType, not the
                // values merged from an existing link above.
                sharedService.CheckExternalLinkRules(request.Type, request.Id, currentUser, request.Password, request.ExpirationDate, request.AccessType);
                CheckCreateExternalLinkPolicies(request.Type, request.Id, currentUser);
                break;
        }

        // An expiration already in the past is dropped rather than rejected. For example, an
        // ExpirationDate one hour before now becomes null, so the link is saved with no expiry.
        if (validDate != null && Convert.ToDateTime(validDate) < DateTime.UtcNow)
        {
            validDate = null;
        }

        // A non-null result means the link is not created now. A scan is running or was queued,
        // and the request is stored for it, so the caller gets IsPendingDlp with a message instead
        // of a URL.
        var pendingResult = TryScheduleExternalLinkDlp(request, currentUser, lifeTime, access, validDate);
        if (pendingResult != null) return pendingResult;

        // BuildLinkItem always gives the new item a fresh Guid Uid. The Uid sent in the request is
        // used only to find existLink.
        var linkItem = BuildLinkItem(request, lifeTime, access, validDate);

        // The Short flag alone picks the service. Both Short and a value carrying both flags go
        // through the alias-creating short-link service, and Standard goes through the plain link
        // service.
        var result = request.UrlType.HasFlag(LinkUrlType.Short)
            ? shortLinkService.CreateLinkWithAlias(linkItem, currentUser, existLink, currentUser?.ApiContext)
            : linkService.CreateLink(linkItem, currentUser, existLink, currentUser?.ApiContext);

        // Clears any pending-DLP state on the model the service returned, so a created link is
        // never reported as pending.
        result.IsPendingDlp = false;
        result.DlpMessage = null;
        ApplyRequestedUrls(result, request.UrlType);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(
                "Создана внешняя ссылка. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};CreatorId={CreatorId};LinkFormat={LinkFormat}",
                linkItem.Id, linkItem.EntityType, linkItem.EntityId, currentUser?.Id, request.UrlType);
        }

        return result;
    }

    /// <summary>
    /// Shapes the URLs for the requested format. Standard keeps StandardUrl (falling back to Url)
    /// and leaves Url alone. Short clears StandardUrl and replaces Url with ShortUrl. A value
    /// carrying both flags keeps StandardUrl and leaves Url as built.
    /// </summary>
    private static void ApplyRequestedUrls(LinkDataModel result, LinkUrlType urlType)
    {
        result.UrlType = urlType;
        // Computed before StandardUrl is overwritten, so a model where only Url is set still
        // yields a standard URL.
        var standardUrl = result.StandardUrl ?? result.Url;
        result.StandardUrl = urlType.HasFlag(LinkUrlType.Standard) ? standardUrl : null;

        if (!urlType.HasFlag(LinkUrlType.Short)) return;

        // Exact equality, not HasFlag: only the short-only format swaps Url to ShortUrl, while a
        // combined format keeps the standard Url as the main one.
        if (urlType == LinkUrlType.Short)
        {
            result.Url = result.ShortUrl;
        }
    }

    /// <summary>
    /// Returns null when the link can be created at once, and a pending LinkDataModel when a DLP/AV
    /// scan blocks it. It throws when the scan policy denies external links.
    /// </summary>
    private LinkDataModel TryScheduleExternalLinkDlp(GenerateLinkRequest request, User currentUser, LinkLifeTimeType linkLifeTimeType, AccessType accessType, DateTime? expirationDate)
    {
        // Only documents and document templates are checked for a scan. Every other entity type
        // yields null here and proceeds with no DLP step.
        var policyResult = request.Type switch
        {
            EntityTypes.Document or EntityTypes.DocumentTemplate => documentService.CheckFileNeedScan(
                request.Id, 0, null, currentUser?.CustomerId, DlpScanActions.ExternalLink, currentUser?.ApiContext?.Module),
            _ => null
        };

        if (policyResult == null) return null;

        // A blank policy message is replaced with a default user-facing text; the same text is
        // reused by all three pending returns below.
        var resultMessage = string.IsNullOrWhiteSpace(policyResult.Message)
            ? "Файл отправлен на DLP/AV-проверку, внешняя ссылка будет доступна после её завершения."
            : policyResult.Message;

        // The order of these checks matters. A scan already in progress wins even over a denying
        // policy, so the caller sees "pending", not an error; the request is saved for that scan.
        if (policyResult.HasActiveScan)
        {
            // The policy may name the document the file belongs to; when it does not, the
            // requested entity id is used as the pending task's document.
            var activeDocumentId = policyResult.DocumentId ?? request.Id;
            // The current user's own pending task for this document, file and action is looked up
            // inline. If one is found it is updated in place, otherwise a new row is inserted.
            SavePendingExternalLink(activeDocumentId, policyResult.FileId, policyResult.CustomerId,
                request, currentUser, linkLifeTimeType, accessType, expirationDate,
                fileSharePendingRepository?.GetByDocumentAndAction(
                    activeDocumentId, policyResult.FileId, DlpScanActions.ExternalLink,
                    FileSharePendingStatus.Pending, FilePendingActionType.ExternalLink)?.FirstOrDefault(t => t.UserId == currentUser?.Id));
            return new LinkDataModel { IsPendingDlp = true, UrlType = request.UrlType, DlpMessage = resultMessage };
        }
        // Denial is checked only after the active-scan case, and the policy message is passed
        // through when present.
        if (!policyResult.IsAllowed)
        {
            throw new ApiException(ApiStatusCode.InvalidState,
                policyResult.Message ?? "Доступ к созданию внешней ссылки запрещён политикой безопасности.");
        }
        // No scan required, or no profile applies to it, means the link is created immediately.
        if (!policyResult.NeedScan || !policyResult.HasApplicableProfile)
        {
            return null;
        }
        // A non-positive FileId means there is no stored file to scan, so creation proceeds
        // without DLP.
        if (policyResult.FileId <= 0)
        {
            return null;
        }
        var documentId = policyResult.DocumentId ?? request.Id;

        // A missing repository is treated as an empty task list, so the method falls through to
        // the enqueue branch.
        var pendingTasks = fileSharePendingRepository?.GetByDocumentAndAction(
            documentId, policyResult.FileId, DlpScanActions.ExternalLink,
            FileSharePendingStatus.Pending, FilePendingActionType.ExternalLink) ?? [];
        // When a pending task already exists for this document, file and action, this user's
        // stored request is overwritten (or a new one is added for another user) and no new scan
        // is queued, so repeated clicks do not start duplicate scans.
        if (pendingTasks.Count > 0)
        {
            SavePendingExternalLink(documentId, policyResult.FileId, policyResult.CustomerId,
                request, currentUser, linkLifeTimeType, accessType, expirationDate,
                pendingTasks.FirstOrDefault(t => t.UserId == currentUser?.Id));
            return new LinkDataModel { IsPendingDlp = true, UrlType = request.UrlType, DlpMessage = resultMessage };
        }

        // Only when the policy asks for enqueueing is the file queued, a scan message published
        // and the request saved. Otherwise the method returns null and the link is created without
        // waiting.
        if (policyResult.ShouldEnqueue)
        {
            // Enqueue runs before the bus publish, and the published message carries SkipEnqueue.
            // If publishing throws, the enqueue has already happened but no pending request is
            // saved.
            fileDlpProcessingService.Enqueue(
                policyResult.FileId, policyResult.CustomerId,
                DlpScanActions.ExternalLink, policyResult.DocumentId);
            RequestExternalLinkScan(policyResult.FileId, policyResult.DirectoryId, policyResult.DocumentId, policyResult.CustomerId);
            SavePendingExternalLink(documentId, policyResult.FileId, policyResult.CustomerId,
                request, currentUser, linkLifeTimeType, accessType, expirationDate);
            return new LinkDataModel { IsPendingDlp = true, UrlType = request.UrlType, DlpMessage = resultMessage };
        }

        return null;
    }

    /// <summary>
    /// Copies the request into a new LinkItem using the merged lifetime, access and the
    /// already-cleared expiration. Uid is a fresh Guid string and never the request's Uid.
    /// </summary>
    private static LinkItem BuildLinkItem(GenerateLinkRequest request, LinkLifeTimeType linkLifeTimeType, AccessType accessType, DateTime? expirationDate)
    {
        return new LinkItem
        {
            EntityId = request.Id,
            LifeTime = linkLifeTimeType,
            AccessType = accessType,
            EntityType = request.Type,
            Uid = Guid.NewGuid().ToString(),
            Password = request.Password,
            ExpirationDate = expirationDate,
            UrlType = request.UrlType
        };
    }

    /// <summary>
    /// Persists the link request so it can be replayed after the scan. The JSON holds the request
    /// fields, the merged lifetime and access, the checked expiration and the whole current User
    /// object.
    /// </summary>
    private void SavePendingExternalLink(long documentId, long fileId, long? customerId,
        GenerateLinkRequest request, User currentUser, LinkLifeTimeType linkLifeTimeType, AccessType accessType, DateTime? expirationDate,
        FileSharePendingEntity existing = null)
    {
        // Without a repository nothing is stored, yet callers still return a pending result.
        if (fileSharePendingRepository == null) return;
        var payload = JsonConvert.SerializeObject(new ExternalLinkPendingRequest
        {
            EntityId = request.Id,
            EntityType = request.Type,
            Uid = request.Uid,
            LifeTime = linkLifeTimeType,
            AccessType = accessType,
            Password = request.Password,
            ExpirationDate = expirationDate,
            UrlType = request.UrlType,
            User = currentUser
        });
        var now = DateTime.UtcNow;
        // Reusing a row resets it to Pending, clears LastError and takes over UserId. CreatedAtUtc
        // and the document, file and customer keys stay as stored.
        if (existing != null)
        {
            existing.RequestJson = payload;
            existing.UserId = currentUser?.Id;
            existing.LastError = null;
            existing.Status = FileSharePendingStatus.Pending;
            existing.UpdatedAtUtc = now;
            fileSharePendingRepository.Update(existing);
            return;
        }

        // A new row gets identical CreatedAtUtc and UpdatedAtUtc values taken from one clock read.
        var entity = new FileSharePendingEntity
        {
            DocumentId = documentId,
            FileId = fileId,
            CustomerId = customerId,
            Action = DlpScanActions.ExternalLink,
            PendingAction = FilePendingActionType.ExternalLink,
            UserId = currentUser?.Id,
            RequestJson = payload,
            Status = FileSharePendingStatus.Pending,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        fileSharePendingRepository.Insert(entity);
    }

    /// <summary>
    /// Publishes a FileDlpProcessingStartMessage for the file. With no bus or a non-positive file
    /// id, it returns without publishing and without error.
    /// </summary>
    private void RequestExternalLinkScan(long fileId, long? directoryId, long? documentId, long? customerId)
    {
        if (singleRmqBus == null || fileId <= 0) return;
        try
        {
            var message = new FileDlpProcessingStartMessage
            {
                FileId = fileId,
                DirectoryId = directoryId is > 0 ? directoryId : null,
                DocumentId = documentId,
                CustomerId = customerId,
                Action = DlpScanActions.ExternalLink,
                SkipEnqueue = true
            };
            singleRmqBus.Publish(message);
        }
        catch (Exception e)
        {
            // Any publish failure surfaces as an InvalidValue ApiException naming the file id and
            // the original exception message; the original exception object is not attached.
            throw new ApiException(ApiStatusCode.InvalidValue, $"Не удалось инициировать DLP-проверку файла {fileId}: {e.Message}");
        }
    }

    /// <inheritdoc />
    public ContentResult GetAuthRedirectAndAddCookies(HttpContext context, GetLinkRequest request, LinkItem link, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(user);

        // Only users in Normal status are logged in through a link; any other status is reported
        // as bad credentials with the "Auth_UserIsBlocked" key.
        if (user.Status != UserStatus.Normal)
        {
            throw new ApiException(ApiStatusCode.BadCredentials, "Auth_UserIsBlocked");
        }

        var loginRequest = new LoginRequest
        {
            Ip = context.Request.GetIp(),
            Login = user.Login,
            ApiContext = context.Request.GetApiContext()
        };

        // The device id comes from the device cookie when present and non-empty; otherwise a new
        // Guid is used. That id is also written back to the device cookie below.
        if (string.IsNullOrEmpty(loginRequest.DeviceId))
        {
            if (context.Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                loginRequest.DeviceId = context.Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            }

            if (string.IsNullOrEmpty(loginRequest.DeviceId))
            {
                loginRequest.DeviceId = Guid.NewGuid().ToString();
            }
        }

        // The cookie domain is read from message settings with a default, then given a leading dot
        // below so the cookies are sent to subdomains as well.
        var domain = messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);

        // The request's ApiContext is stored on the user before the device and token are created,
        // so both calls see the caller's context.
        user.ApiContext = loginRequest.ApiContext;
        var device = deviceManager.GetOrAddDevice(loginRequest, user.Id);
        // The token is issued for the resolved device and the client IP, with an empty string as
        // the last argument.
        var authTokenEntity = authTokenService.GetAuthTokenEntity(user, device, loginRequest.Ip, "");

        // CopyPattern runs on every link login, before the cookies are written.
        directoryService.CopyPattern(user);
        context.Response.AddAuthCookie(authTokenEntity, $".{domain}");
        context.Response.AddDeviceCookie(context.Request, $".{domain}", loginRequest.DeviceId);

        // Redirects to the request's Redirect value when given, otherwise to the admin URL from
        // settings or its default.
        return RedirectHelper.GetRedirectResult(
            request.Redirect ?? messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault));
    }

    /// <inheritdoc />
    public FileStreamResultLocal GetFileStreamResult(LinkItem link, CancellationToken cancellationToken, bool download = false)
    {
        ArgumentNullException.ThrowIfNull(link);

        // Blocks on the async file lookup with .Result. A null tuple or a null stream makes the
        // method return null, not throw.
        var tuple = fileService.GetAsync(link.EntityId, cancellationToken).Result;
        if (tuple?.Item1 != null)
        {
            var file = tuple.Item2;
            // The download flag is passed to the result and the file name is set first; it is then
            // removed below for inline viewing.
            var result = new FileStreamResultLocal(tuple.Item1, file.MimeType, download)
            {
                FileDownloadName = file.Name,
                EnableRangeProcessing = true
            };

            if (!download)
            {
                result.FileDownloadName = null;
            }

            return result;
        }

        return null;
    }

    /// <inheritdoc />
    public FileStreamResultLocal GetEmailAttachmentFileResult(GetLinkRequest request, ref User currentUser, LinkItem link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // The attachment is fetched with the caller's user, which may be null, and the extra true
        // flag. A null result makes the whole method return null.
        var item = emailService.GetMessageAttachment(link.EntityId, currentUser, true);
        if (item != null)
        {
            // The message is loaded before an anonymous caller is replaced by the owner; it is
            // used only in the branch without a stored file.
            var message = emailMessageService.GetMessage(item.MessageId, currentUser, true);

            if (currentUser == null)
            {
                // Because currentUser is passed by ref, an anonymous caller leaves this method
                // holding the attachment owner's User, and the caller sees that change.
                currentUser = userRepository.Get(item.OwnerId);
            }

            FileStreamResultLocal result = null;
            // Attachments with a stored FileId stream from file storage with download forced to
            // true. Others are read from the mail message by file name, using the request's
            // Download flag.
            if (item.FileId.HasValue)
            {
                // The tuple and its items are used without a null check in this branch.
                var tuple = fileService.GetAsync(item.FileId.Value, CancellationToken.None).Result;
                var file = tuple.Item2;
                result = new FileStreamResultLocal(tuple.Item1, file.MimeType, true)
                {
                    FileDownloadName = file.Name,
                    EnableRangeProcessing = true
                };
            }
            else
            {
                var attachment = emailMessageService.GetAttachments(message.Id, message.FolderId, currentUser, item.FileName);

                result = new FileStreamResultLocal(attachment.Stream, attachment.MimeType, request.Download)
                {
                    FileDownloadName = attachment.FileName,
                    EnableRangeProcessing = true
                };
            }

            // Here the name is cleared when Download is not set, as in the file and project
            // attachment streams.
            if (!request.Download)
            {
                result.FileDownloadName = null;
            }

            return result;
        }

        return null;
    }

    /// <inheritdoc />
    public FileStreamResultLocal GetDocumentFileStreamResult(
        HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(request);

        // The inverse of request.LastVersion is stored on the link object itself, so the flag
        // travels with the link into DownloadByLink.
        link.NotLastVersion = !request.LastVersion;
        // The HTTP request's abort token is passed as cancellation, so a client disconnect can
        // stop the download.
        return localDocumentService.DownloadByLink(
            link, context.RequestAborted, currentUser, request.Download, context.Request.GetApiContext());
    }

    /// <inheritdoc />
    public ShareEntityRequest ShareEntity(HttpContext context, User userInDatabase, User currentUser, LinkItem link)
    {
        // Fails when either the caller or the link owner's database record is missing, before
        // anything is shared.
        ChekUser(userInDatabase, currentUser, link);

        // The caller is granted the link's access type on the linked entity, with the stored owner
        // record set as the sharing user. The built request is returned to the caller.
        var request = new ShareEntityRequest
        {
            EntityType = link.EntityType,
            Ids = [link.EntityId],
            Type = link.AccessType,
            UserIds = [currentUser.Id],
            User = userInDatabase,
            ApiContext = context.Request.GetApiContext()
        };
        sharedService.ShareEntity(request);

        return request;
    }

    /// <inheritdoc />
    public ProjectModel ShareProject(HttpContext context, User userInDatabase, User currentUser, LinkItem link)
    {
        ChekUser(userInDatabase, currentUser, link);

        // The project is loaded before sharing so a missing project throws and no share is made;
        // the short model is returned as loaded.
        var entity = projectService.GetProjectShort(link.EntityId);
        if (entity == null)
        {
            throw new ApiException(ApiStatusCode.InvalidValue, $"Project not found {link.EntityId}");
        }

        sharedService.ShareEntity(new ShareEntityRequest
        {
            EntityType = link.EntityType,
            Ids = [link.EntityId],
            Type = link.AccessType,
            UserIds = [currentUser.Id],
            User = userInDatabase,
            ApiContext = context.Request.GetApiContext()
        });

        return entity;
    }

    /// <inheritdoc />
    public object GetInfoResponseByLinkEntityType(
        GetLinkInfoRequest request, LinkItem link, User currentUser, string clientIp = null)
    {
        ArgumentNullException.ThrowIfNull(link);

        // jwt and payload stay empty or null for every entity type except Document, and version
        // stays 0 for every type except Document.
        var jwt = string.Empty;
        object payload = null;
        object entity = null;
        long version = 0;

        // The mapped link model is built before the switch, so its Version can be overridden below
        // for documents.
        var linkResponse = linkService.GetMapLink(link);

        switch (link.EntityType)
        {
            case EntityTypes.EmailAttachment:
                {
                    // The caller's user, possibly null, is passed to the attachment lookup; a null
                    // result is reported as not found.
                    entity = emailService.GetMessageAttachment(link.EntityId, currentUser);
                    if (entity == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Email attachment not found {link.EntityId}");
                    }

                    break;
                }

            case EntityTypes.File:
                {
                    var file = fileService.GetFileInfo(link.EntityId);
                    if (file == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"File not found {link.EntityId}");
                    }

                    // File metadata is returned as an anonymous object; Id is repeated as FileId.
                    entity = new { file.Id, file.Name, file.OwnerId, FileId = file.Id, file.MimeType, file.Size, file.Timestamp, file.Description };

                    break;
                }

            case EntityTypes.Document:
                {
                    // The edit response supplies the editor JWT, payload and document;
                    // request.EditorType and the client IP are passed through.
                    var document = linkService.GetEditResponse(new GetPayloadRequest
                    {
                        Id = link.EntityId,
                        Link = link,
                        User = currentUser,
                        DataModel = linkResponse,
                        EditorType = request.EditorType,
                        ClientIp = clientIp
                    });

                    jwt = document.Link.Jwt;
                    payload = document.Link.Payload;
                    entity = document.Document;
                    // The document's FileId serves as the version number. A missing document or
                    // FileId leaves version at 0, and the link model keeps its own Version.
                    version = document.Document?.FileId ?? 0;
                    break;
                }

            case EntityTypes.Directory:
                {
                    var directory = documentDirectoryRepository.GetByIds([link.EntityId]).FirstOrDefault();

                    if (directory == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {link.EntityId}");
                    }

                    // The prohibiting-policy check runs only for directories tied to a customer
                    // (CustomerId above zero); other directories are returned without it.
                    if (directory.CustomerId > 0)
                    {
                        var accessRequest = new CheckAccessActionRequest
                        {
                            Module = Modules.Disk,
                            Action = ProhibitionActionTypes.Disk.ViewEntity,
                            EntityType = EntityTypes.Directory,
                            EntityIds = [directory.Id],
                            User = currentUser,
                            IsAnonymous = currentUser == null,
                            CustomerId = currentUser?.CustomerId ?? directory.CustomerId,
                            Ip = clientIp ?? currentUser?.ApiContext?.Ip
                        };

                        if (!prohibitingPolicyCheckAccessService.IsAccessActionAllowed(accessRequest))
                        {
                            // Both denial cases use error code 51006. Anonymous callers get
                            // Unauthorized so they can sign in, and signed-in callers get
                            // InvalidState.
                            if (currentUser == null)
                            {
                                throw new ApiException(ApiStatusCode.Unauthorized, 51006, "Authorization required");
                            }

                            throw new ApiException(ApiStatusCode.InvalidState, 51006, $"Directory {directory.Id} is not available");
                        }
                    }

                    entity = directory;
                    break;
                }

            case EntityTypes.Project:
                {
                    var project = projectService.GetProjectShort(link.EntityId);
                    if (project == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Project not found {link.EntityId}");
                    }

                    // Access is only filled for a signed-in caller: the owner gets Full, and
                    // anyone else gets the maximum rights found for a freshly loaded user record,
                    // which may be null. Anonymous callers see the project's access as loaded.
                    if (currentUser != null)
                    {
                        if (currentUser.Id == project.OwnerId)
                        {
                            project.AccessType = AccessType.Full;
                        }
                        else
                        {
                            var user = userRepository.Get(currentUser.Id);
                            var accessRight = projectService.GetMaxAccessRights(user, link.EntityId);
                            project.AccessType = accessRight?.Type;
                        }
                    }

                    entity = project;
                    break;
                }
        }

        // Only a positive document FileId replaces the mapped link's Version.
        if (version > 0)
        {
            linkResponse.Version = version;
        }

        // Known entities return a trimmed link with a password flag instead of the password. Other
        // entity types return the same trimmed link without an entity.
        if (entity != null)
        {
            return new
            {
                Link = new
                {
                    link.EntityId, link.UserId, link.LifeTime, link.Id, link.Version, link.AccessType, link.EntityType, link.VersionUid,
                    IsHasPass = !string.IsNullOrEmpty(link.Password),
                    Jwt = jwt,
                    Payload = payload
                },
                Entity = entity,
                LinkInfo = linkResponse
            };
        }
        return new
        {
            Link = new
            {
                link.EntityId, link.UserId, link.LifeTime, link.Id, link.Version, link.AccessType, link.EntityType, link.VersionUid,
                IsHasPass = !string.IsNullOrEmpty(link.Password),
                Jwt = jwt,
                Payload = payload
            },
            LinkInfo = linkResponse
        };
    }

    /// <inheritdoc />
    public void CheckLinkLifetime(HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
        // The link itself may be null; the internal check then does nothing.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        CheckLinkLifetimeInternal(context, request, currentUser, link);
    }

    /// <inheritdoc />
    public List<LinkItem> GetLinksByIds(GetLinksListRequest request, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Ids are narrowed to those the caller has Full access to, for documents and directories.
        // Ids for other entity types pass through unfiltered.
        var ids = request.Ids;
        switch (request.EntityType)
        {
            case EntityTypes.Document:
                ids = documentService.HasRightsToDocuments(currentUser, AccessType.Full, request.Ids);
                break;

            case EntityTypes.Directory:
                {
                    var newIds = new List<long>();

                    // Directories are checked one id at a time, keeping the request's order.
                    foreach (var id in ids)
                    {
                        var has = directoryService.HasRightsToDirectory(id, currentUser, AccessType.Full);
                        if (has)
                        {
                            newIds.Add(id);
                        }
                    }

                    ids = newIds;
                    break;
                }
        }

        // An empty list after filtering, or an empty request, is refused. For example, three
        // document ids with Full access to none of them throw here.
        if (!ids.FastAny())
        {
            throw new ApiException(ApiStatusCode.InvalidState, "Only full access rights can access to External link");
        }

        // A null EntityType makes .Value throw InvalidOperationException. Only links with External
        // lifetime are loaded.
        var result = linkItemRepository.GetLinks(ids, request.EntityType!.Value, null, [LinkLifeTimeType.External]);

        if (request.LifeTime.HasValue)
        {
            // This filter runs on External links only, so asking for any other LifeTime yields an
            // empty list.
            result = result.Where(x => x.LifeTime == request.LifeTime.Value).ToList();
        }

        // Short-link aliases are filled into the returned items after filtering, so they are
        // looked up only for links kept.
        shortLinkService.PopulateAliases(result);
        return result;
    }

    /// <inheritdoc />
    public void CheckLinkRightsByType(string uid, User currentUser, LinkItem link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // Each case uses a rights-aware lookup and turns a null or empty answer into "Access
        // denied". Entity types not listed here pass with no check.
        switch (link.EntityType)
        {
            case EntityTypes.File:

                var file = fileService.GetFileInfo(new FileRequest
                {
                    CheckAccessRights = true,
                    Id = link.EntityId,
                    User = currentUser
                });

                if (file == null)
                {
                    throw new ApiException(ApiStatusCode.InvalidState, $"Access denied to link {uid}");
                }

                break;

            case EntityTypes.EmailAttachment:
                var fileEmail = emailService.GetMessageAttachment(link.EntityId, currentUser);

                if (fileEmail == null)
                {
                    throw new ApiException(ApiStatusCode.InvalidState, $"Access denied to link {uid}");
                }

                break;

            case EntityTypes.ProjectAttachment:
                var fileProject = projectService.GetAttachment(link.EntityId, currentUser);

                if (fileProject == null)
                {
                    throw new ApiException(ApiStatusCode.InvalidState, $"Access denied to link {uid}");
                }

                break;

            case EntityTypes.Document:
            case EntityTypes.DocumentTemplate:
                // Documents and templates are checked against the access type stored on the link,
                // not against Full.
                var documents = documentService.HasRightsToDocuments(currentUser, link.AccessType, [link.EntityId]);

                if (documents.FastAny() == false)
                {
                    throw new ApiException(ApiStatusCode.InvalidState, $"Access denied to link {uid}");
                }

                break;

            // Directory access is checked through the tree lookup, for the caller.
            case EntityTypes.Directory:
                // The returned tree is discarded.
                directoryService.GetDirectoryTree(new DocumentDirectoryRequest { Id = link.EntityId, User = currentUser });
                break;
        }
    }

    /// <inheritdoc />
    public FileStreamResultLocal GetProjectAttachmentStream(LinkItem link, User user, bool download)
    {
        ArgumentNullException.ThrowIfNull(link);

        // The project service resolves the stream with the user's rights. A null tuple or stream
        // returns null, following the same naming rule as GetFileStreamResult.
        var tuple = projectService.GetAttachmentStream(link.EntityId, user);
        if (tuple?.Item1 != null)
        {
            var file = tuple.Item2;
            var result = new FileStreamResultLocal(tuple.Item1, file.MimeType, download)
            {
                FileDownloadName = file.Name,
                EnableRangeProcessing = true
            };

            if (!download)
            {
                result.FileDownloadName = null;
            }

            return result;
        }

        return null;
    }

    /// <inheritdoc />
    public ProjectAttachment GetProjectAttachment(LinkItem link, User user)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Returns the service result as is, including null.
        return projectService.GetAttachment(link.EntityId, user);
    }

    /// <summary>
    /// Applies the CreateExternalLink prohibiting policy of the Disk module to one entity, for
    /// signed-in users only.
    /// </summary>
    private void CheckCreateExternalLinkPolicies(EntityTypes entityType, long entityId, User currentUser)
    {
        // Анонимные ссылки безопасно игнорировать.
        if (currentUser == null) return;
        prohibitingPolicyCheckAccessService.CheckAccessAction(new CheckAccessActionRequest
        {
            Module = Modules.Disk,
            Action = ProhibitionActionTypes.Disk.CreateExternalLink,
            EntityType = entityType,
            EntityIds = [entityId],
            User = currentUser
        });
    }

    /// <inheritdoc />
    public LinkItem EditLink(EditLinkRequest request, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(request);

        ValidateUrlType(request.UrlType);

        // The link is loaded for the current user; its entity, not the request, decides which
        // rules apply.
        var link = linkService.GetLink(request.Id, currentUser);

        switch (link.EntityType)
        {
            case EntityTypes.Document:
            case EntityTypes.Directory:
                // Sharing rules are checked against the new password, expiration and access from
                // the request before any field is changed.
                sharedService.CheckExternalLinkRules(link.EntityType, link.EntityId, currentUser, request.Password, request.ExpirationDate, request.AccessType);
                CheckCreateExternalLinkPolicies(link.EntityType, link.EntityId, currentUser);
                break;
        }

        link.AccessType = request.AccessType;

        // Only a future expiration replaces the stored one. A null or past value leaves the
        // existing ExpirationDate unchanged, so this call cannot clear an expiry.
        if (request.ExpirationDate.HasValue)
        {
            if (request.ExpirationDate.Value > DateTime.UtcNow)
            {
                link.ExpirationDate = request.ExpirationDate;
            }
        }

        link.LifeTime = request.LifeTime;
        link.UrlType = request.UrlType;
        // The password is overwritten as given, so a null or empty request password removes it.
        link.Password = request.Password;

        // As in GenerateLink, any value with the Short flag is saved through the short-link
        // service, which handles the alias; Standard saves straight to the repository.
        if (request.UrlType.HasFlag(LinkUrlType.Short))
        {
            shortLinkService.SaveLinkWithAlias(link, currentUser);
        }
        else
        {
            linkItemRepository.Save(link);
        }

        logger.LogInformation(
            "Изменена внешняя ссылка. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};ModifiedByUserId={ModifiedByUserId};LinkFormat={LinkFormat}",
            link.Id, link.EntityType, link.EntityId, currentUser.Id, request.UrlType);

        return link;
    }

    private static void ValidateUrlType(LinkUrlType urlType)
    {
        // Accepts exactly Standard, Short and StandardAndShort. Any other value, including zero or
        // an unlisted flag mix, is rejected.
        var isCorrect = urlType switch
        {
            LinkUrlType.Standard => true,
            LinkUrlType.Short => true,
            LinkUrlType.StandardAndShort => true,
            _ => false
        };
        if (!isCorrect)
        {
            throw new ApiException(ApiStatusCode.InvalidValue, "Некорректный тип URL внешней ссылки");
        }
    }

    private static void ChekUser(User userInDatabase, User currentUser, LinkItem link)
    {
        // The caller is checked first, so an anonymous call fails even if the owner record is
        // missing; the owner error message cites the link's UserId.
        if (currentUser == null)
        {
            throw new ApiException(ApiStatusCode.InvalidState, "Can not use link without user");
        }

        if (userInDatabase == null)
        {
            throw new ApiException(ApiStatusCode.InvalidValue, $"User not found {link.UserId}");
        }
    }

    /// <summary>
    /// Проверяет внутренние ссылки
    /// </summary>
    /// <param name="context">контекст</param>
    /// <param name="request">Запрос</param>
    /// <param name="currentUser">Пользователь</param>
    /// <param name="link">Запись ссылки</param>
    private void CheckLinkLifetimeInternal(HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
        // The checks apply only to anonymous callers with a link. Signed-in users, a null link and
        // External links all pass without checks.
        if (link != null && currentUser == null)
        {
            switch (link.LifeTime)
            {
                case LinkLifeTimeType.External: break;
                // Internal links are restricted for documents only; other entity types pass for
                // anonymous callers.
                case LinkLifeTimeType.Internal:
                    {
                        if (link.EntityType == EntityTypes.Document)
                        {
                            // An anonymous document request must carry a Secure value and a
                            // User-Agent containing "Node.js", then pass the Secure match against
                            // this link.
                            var botName = context.Request.Headers["User-Agent"].ToString();
                            if (botName == null || string.IsNullOrWhiteSpace(request.Secure) || !botName.Contains("Node.js"))
                            {
                                throw new ApiException(ApiStatusCode.InvalidState, "Access denied this link is internal (only for)");
                            }

                            var ok = IsSecureMatchLink(request.Secure, link);
                            if (!ok)
                            {
                                throw new ApiException(ApiStatusCode.InvalidState, "Access denied this link is internal");
                            }
                        }
                        break;
                    }
                // InternalOnly links are refused to every anonymous caller. Lifetime values not
                // listed here pass.
                case LinkLifeTimeType.InternalOnly:
                    {
                        throw new ApiException(ApiStatusCode.InvalidState, "Access denied to internal link");
                    }
            }
        }
    }

    /// <summary>
    /// Проверяет, что параметр secure соответствует ссылке
    /// </summary>
    /// <param name="secure">разобранные параметры</param>
    /// <param name="link">Ссылка</param>
    private bool IsSecureMatchLink(string secure, LinkItem link)
    {
        // Empty input, a missing link or a link without a positive Id never match.
        if (string.IsNullOrWhiteSpace(secure) || link == null || link.Id <= 0)
        {
            return false;
        }

        try
        {
            // Spaces are turned back into '+' because form-style URL decoding turns '+' into a
            // space, and the decrypted text must be JSON with a LinkId.
            var info = cryptoStorageService.Decrypt(secure.Replace(' ', '+').Trim());
            if (string.IsNullOrWhiteSpace(info))
            {
                return false;
            }

            var access = JsonConvert.DeserializeObject<EncryptAccessInfo>(info);
            // The decrypted LinkId must equal this link's Id exactly; a null deserialization
            // result fails.
            return access != null && access.LinkId == link.Id;
        }
        catch (Exception e)
        {
            // Decryption or parse errors are logged as a warning with the link id and are not
            // thrown, so the caller sees only a mismatch.
            logger.LogWarning("Не удалось расшифровать secure ссылки LinkId={LinkId}: {Message}", link.Id, e.Message);
            return false;
        }
    }
}
