/*
 * Manages external access links: creating and editing them, holding creation back behind a DLP/AV
 * scan when policy asks for one, checking a link's lifetime and the caller's rights to its target,
 * returning info or file streams for the linked entity, and sharing that entity with a visiting
 * user. GenerateLink works out the lifetime and access type, preferring an existing link found by
 * uid. It then lets TryScheduleExternalLinkDlp either park the request as a pending record
 * (serialized JSON) and return a pending model, or let it pass. If it passes, GenerateLink builds
 * a LinkItem, stores it through the short-link or the plain link service, and shapes the returned
 * URLs. The stream methods wrap a stream and its metadata in FileStreamResultLocal with range
 * processing, and keep the download name only for downloads. GetAuthRedirectAndAddCookies logs a
 * user in, sets cookies on the parent domain, and redirects only to an allowed target.
 */
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Links;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.AccessRights;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading;
using IDirectoryService = Storage.Server.Services.Documents.IDirectoryService;
using System.Net.Http;
using System.Security.Claims;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Controllers.Services.Impl
{
  /// <summary>
  /// Сервис ссылок внешнего доступа
  /// </summary>
  public sealed class LocalLinkService : ILocalLinkService
  {
    /// <summary>
    /// Every dependency is set once in the constructor and never reassigned.
    /// </summary>
    private readonly ILocalDocumentService _localDocumentService;
    private readonly IDocumentService _documentService;
    private readonly IProjectService _projectService;
    private readonly IDirectoryService _directoryService;
    private readonly IEmailService _emailService;
    
    private readonly ILinkService _linkService;
    private readonly ISharedService _sharedService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IRegistrationManager _registrationManager;
    private readonly IUserRepository _userRepository;
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IFileService _fileService;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly IFileDlpProcessingService _fileDlpProcessingService;
    /// <summary>
    /// Null-checked before each use. Without it, pending lookups find nothing and
    /// SavePendingExternalLink returns without writing, yet TryScheduleExternalLinkDlp still
    /// returns a pending model.
    /// </summary>
    private readonly IFileSharePendingRepository _fileSharePendingRepository;
    /// <summary>
    /// Used only by RequestExternalLinkScan, which does nothing when this is null.
    /// </summary>
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IEmailMessageService _emailMessageService;
    /// <summary>
    /// Chosen instead of the plain link service or repository whenever the requested URL type has
    /// the ShortHost flag; it also fills aliases on listed links.
    /// </summary>
    private readonly IShortLinkService _shortLinkService;
    private readonly ILogger<LocalLinkService> _logger;

    public LocalLinkService(
      ILocalDocumentService localDocumentService,
      IDocumentService documentService,
      IProjectService projectService,
      IDirectoryService directoryService,
      IEmailService emailService,
      ILinkService linkService,
      ISharedService sharedService,
      IMessageSettingsService messageSettingsService,
      IRegistrationManager registrationManager,
      IUserRepository userRepository,
      ICsCryptoStorageService cryptoStorageService,
      IDocumentDirectoryRepository documentDirectoryRepository,
      IFileService fileService,
      ILinkItemRepository linkItemRepository,
      IFileDlpProcessingService fileDlpProcessingService,
      IFileSharePendingRepository fileSharePendingRepository,
      ISingleRmqBus singleRmqBus,
      IEmailMessageService emailMessageService,
      IShortLinkService shortLinkService,
      ILogger<LocalLinkService> logger)
    {
      _localDocumentService = localDocumentService;
      _documentService = documentService;
      _projectService = projectService;
      _directoryService = directoryService;
      _emailService = emailService;
      _linkService = linkService;
      _sharedService = sharedService;
      _messageSettingsService = messageSettingsService;
      _registrationManager = registrationManager;
      _userRepository = userRepository;
      _cryptoStorageService = cryptoStorageService;
      _documentDirectoryRepository = documentDirectoryRepository;
      _fileService = fileService;
      _linkItemRepository = linkItemRepository;
      _fileDlpProcessingService = fileDlpProcessingService;
      _fileSharePendingRepository = fileSharePendingRepository;
      _singleRmqBus = singleRmqBus;
      _emailMessageService = emailMessageService;
      _shortLinkService = shortLinkService;
      _logger = logger;
    }

    /// <summary>
    /// Generate a link for entity by AccessType + LinkLifeTimeType or if uid is specified AccessType and LifeTime from previously created link will be used
    /// </summary>
    /// <param name="request">Model with parameters to generate the link</param>
    /// <param name="currentUser">Current user</param>
    public LinkDataModel GenerateLink(GenerateLinkRequest request, User currentUser)
    {
      // A null request fails here, before the URL type or the uid are read.
      ArgumentNullException.ThrowIfNull(request, nameof(request));

      // Rejects URL types outside the enum's valid range before anything is looked up or stored.
      ValidateUrlType(request.UrlType);

      // An anonymous caller may only regenerate from an existing uid. With no user and no uid, the
      // request is refused with NotAcceptable.
      if (currentUser == null && string.IsNullOrEmpty(request?.Uid))
      {
        throw new ApiException(ApiStatusCode.NotAcceptable);
      }

      // Values from an existing link win over the request. For example, an existing link with a
      // TwoHours lifetime keeps TwoHours even if the request asks for Default. Without a match,
      // the request's own values are used.
      var exist = _linkService.GetLink(request.Uid);
      var lifeTime = exist?.LifeTime ?? request.LifeTime;
      var access = exist?.AccessType ?? request.AccessType;
      
      // Only documents and folders go through the external-link rules check (password, expiration,
      // access). Other entity types skip it.
      switch (request.Type)
      {
        case EntityTypes.Document:
        case EntityTypes.Folder:
          _sharedService.CheckExternalLinkRules(request.Type, request.Id, currentUser, request.Password,
            request.ExpirationDate, request.AccessType);
          break;
      }

      // A past expiration date is not rejected but dropped. A date one hour ago becomes null, so
      // the link is stored with no expiry.
      DateTime? expirationDate = request.ExpirationDate;
      if (expirationDate != null && expirationDate.Value < DateTime.UtcNow)
      {
        expirationDate = null;
      }
      
      // A non-null result means creation is waiting on a scan or a scan is already running. The
      // caller gets a pending model with no URL, and no link item is created on this call.
      var scheduledResult = TryScheduleExternalLinkDlp(request, currentUser, lifeTime, access, expirationDate);
      if (scheduledResult != null)
      {
        return scheduledResult;
      }
      
      // The new item always gets a fresh Guid uid. The previously found link, if any, is passed
      // separately to the create call as exist.
      var link = BuildLinkItem(request, lifeTime, access, expirationDate);

      // The ShortHost flag alone decides whether the link is created with an alias. Both services
      // receive the existing link and the caller's API context.
      var result = request.UrlType.HasFlag(LinkUrlType.ShortHost)
        ? _shortLinkService.CreateLinkWithAlias(link, currentUser, exist, currentUser?.ApiContext)
        : _linkService.CreateLink(link, currentUser, exist, currentUser?.ApiContext);
      // Marks the immediate result as not pending, whatever the create service returned.
      result.IsPendingDlp = false;
      result.DlpMessage = null;
      ApplyRequestedUrls(result, request.UrlType);
      // The log records the new item's id and the requested URL format. It tolerates an anonymous
      // creator by logging a null id.
      _logger.LogInformation(
        "Создана внешняя ссылка. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};CreatorId={CreatorId};LinkFormat={LinkFormat}",
        link.Id,
        link.EntityType,
        link.EntityId,
        currentUser?.Id,
        request.UrlType);

      return result;
    }

    /// <summary>
    /// Проставляет в ответе набор запрошенных клиентом URL ссылки.
    /// </summary>
    private static void ApplyRequestedUrls(LinkDataModel result, LinkUrlType urlType)
    {
      // Echoes the requested format back to the client.
      result.UrlType = urlType;

      // StandardUrl is filled only when the StandardRoot flag is set. Url keeps the stored URL
      // unless ShortHost is the only flag. With both flags set, Url and StandardUrl hold the
      // stored URL, and ShortUrl stays as the service filled it.
      var storedUrl = result.Url;
      result.StandardUrl = urlType.HasFlag(LinkUrlType.StandardRoot) ? storedUrl : null;

      if (!urlType.HasFlag(LinkUrlType.ShortHost))
      {
        return;
      }

      // Exact equality, not HasFlag: only a request for the short host alone swaps Url for
      // ShortUrl.
      if (urlType == LinkUrlType.ShortHost)
      {
        result.Url = result.ShortUrl;
      }
    }

    /// <summary>
    /// Decides whether link creation must wait for a DLP/AV scan. It returns null to let the caller
    /// create the link now, returns a pending model, or throws when policy forbids the link. Only
    /// documents and project documents are checked; every other type returns null at once.
    /// </summary>
    private LinkDataModel TryScheduleExternalLinkDlp(
      GenerateLinkRequest request,
      User currentUser,
      LinkLifeTimeType linkLifeTimeType,
      AccessType accessType,
      DateTime? expirationDate)
    {
      switch (request.Type)
      {
        case EntityTypes.Document:
        case EntityTypes.ProjectDocument: break;
        default:
          return null;
      }

      // Asks whether the file behind the entity needs a scan for the create-external-link action,
      // given the creator's customer and API module.
      var checkResult = _documentService.CheckFileNeedScan(
        request.Id,
        0,
        null,
        currentUser?.CustomerId,
        DlpScanActions.CreateExternalLink,
        currentUser?.ApiContext?.Module);

      // One message serves every pending branch below. The service's own message wins, and the
      // fixed text is used when it is blank.
      var message = string.IsNullOrWhiteSpace(checkResult.Message)
        ? "Файл отправлен на DLP/AV-проверку, внешняя ссылка будет доступна после её завершения."
        : checkResult.Message;

      // A scan already running is checked before IsAllowed, so the request is parked even when the
      // check also reports the action as not allowed. No new scan is queued in this branch.
      if (checkResult.HasActiveScan)
      {
        // The document id reported by the check takes precedence; the request id is only the
        // fallback.
        var activeDocumentId = checkResult.DocumentId ?? request.Id;
        // Only a pending record of the same user is reused. If there is none, activePending is
        // null and SavePendingExternalLink inserts a new record.
        var activePending = _fileSharePendingRepository?.GetByDocumentAndAction(
          documentId: activeDocumentId,
          fileId: checkResult.FileId,
          action: DlpScanActions.CreateExternalLink,
          status: FileSharePendingStatus.Pending,
          pendingAction: FilePendingActionType.CreateExternalLink)?.FirstOrDefault(x => x.UserId == currentUser?.Id);
        SavePendingExternalLink(activeDocumentId, checkResult.FileId, checkResult.CustomerId, request, currentUser,
          linkLifeTimeType, accessType, expirationDate, activePending);

        return new LinkDataModel
               {
                   IsPendingDlp = true,
                   UrlType = request.UrlType,
                   DlpMessage = message
               };
      }

      // A policy denial throws NotAcceptable with the service's message, or a fixed one when that
      // is null.
      if (!checkResult.IsAllowed)
      {
        throw new ApiException(ApiStatusCode.NotAcceptable,
          checkResult.Message ?? "Доступ к созданию внешней ссылки запрещён политикой безопасности.");
      }

      // No scan needed, or no profile applies: the link is created immediately.
      if (!checkResult.NeedScan || !checkResult.HasApplicableProfile)
      {
        return null;
      }

      // With no positive file id there is nothing to scan, so the link is also created
      // immediately.
      if (checkResult.FileId <= 0)
      {
        return null;
      }

      var documentId = checkResult.DocumentId ?? request.Id;
      // A null repository, or a null result, becomes an empty list, so the count check below is
      // safe.
      var existingPending = _fileSharePendingRepository?.GetByDocumentAndAction(
        documentId: documentId,
        fileId: checkResult.FileId,
        action: DlpScanActions.CreateExternalLink,
        status: FileSharePendingStatus.Pending,
        pendingAction: FilePendingActionType.CreateExternalLink)
        ?? new List<FileSharePendingEntity>();

      // A request of this user already waiting for this document and file is overwritten with the
      // latest parameters (another user's request gets a record of its own). No new scan is queued.
      if (existingPending.Count > 0)
      {
        SavePendingExternalLink(documentId, checkResult.FileId, checkResult.CustomerId, request, currentUser,
          linkLifeTimeType, accessType, expirationDate, existingPending.FirstOrDefault(x => x.UserId == currentUser?.Id));

        return new LinkDataModel
               {
                   IsPendingDlp = true,
                   UrlType = request.UrlType,
                   DlpMessage = message
               };
      }

      // The scan is queued locally and also published on the bus with SkipEnqueue set, then the
      // pending record is inserted. If publishing throws, the ApiException propagates after
      // Enqueue has run and before any record is written.
      if (checkResult.ShouldEnqueue)
      {
        _fileDlpProcessingService.Enqueue(
          fileId: checkResult.FileId,
          customerId: checkResult.CustomerId,
          action: DlpScanActions.CreateExternalLink,
          documentId: checkResult.DocumentId);

        RequestExternalLinkScan(checkResult.FileId, checkResult.DirectoryId, checkResult.DocumentId, checkResult.CustomerId);

        SavePendingExternalLink(documentId, checkResult.FileId, checkResult.CustomerId, request, currentUser,
          linkLifeTimeType, accessType, expirationDate);

        return new LinkDataModel
               {
                   IsPendingDlp = true,
                   UrlType = request.UrlType,
                   DlpMessage = message
               };
      }

      // A scan is needed but the check says not to enqueue and nothing is pending, so the link is
      // created without waiting.
      return null;
    }

    /// <summary>
    /// Maps the already resolved lifetime, access and expiration onto a new item. Password and URL
    /// type come from the request as given.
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
    /// Serializes the resolved parameters, the original uid and the whole User object into
    /// ExternalLinkPendingRequest JSON. When an existing record is passed, only its JSON, user,
    /// error, status and update time are overwritten; document, file and creation time stay as they
    /// were. Otherwise a new Pending record is inserted.
    /// </summary>
    private void SavePendingExternalLink(
      long documentId,
      long fileId,
      long? customerId,
      GenerateLinkRequest request,
      User currentUser,
      LinkLifeTimeType linkLifeTimeType,
      AccessType accessType,
      DateTime? expirationDate,
      FileSharePendingEntity existing = null)
    {
      if (_fileSharePendingRepository == null)
      {
        return;
      }

      var requestJson = JsonConvert.SerializeObject(new ExternalLinkPendingRequest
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

      // One timestamp serves both fields, so a new record has equal created and updated times.
      var now = DateTime.UtcNow;
      if (existing != null)
      {
        existing.RequestJson = requestJson;
        existing.UserId = currentUser?.Id;
        // Clears any error left from an earlier attempt, since the record is put back into
        // Pending.
        existing.LastError = null;
        existing.Status = FileSharePendingStatus.Pending;
        existing.UpdatedAtUtc = now;
        _fileSharePendingRepository.Update(existing);

        return;
      }

      var entity = new FileSharePendingEntity
                   {
                       DocumentId = documentId,
                       FileId = fileId,
                       CustomerId = customerId,
                       Action = DlpScanActions.CreateExternalLink,
                       PendingAction = FilePendingActionType.CreateExternalLink,
                       UserId = currentUser?.Id,
                       RequestJson = requestJson,
                       Status = FileSharePendingStatus.Pending,
                       CreatedAtUtc = now,
                       UpdatedAtUtc = now
                   };

      _fileSharePendingRepository.Insert(entity);
    }

    /// <summary>
    /// Publishes a start message for an external-link scan. It does nothing when the bus is absent
    /// or the file id is not positive. Any publish failure is rethrown as BadRequest carrying the
    /// file id and the inner message.
    /// </summary>
    private void RequestExternalLinkScan(long fileId, long? directoryId, long? documentId, long? customerId)
    {
      if (_singleRmqBus == null || fileId <= 0)
      {
        return;
      }

      try
      {
        var message = new FileDlpProcessingStartMessage
        {
          FileId = fileId,
          DocumentId = documentId,
          DirectoryId = directoryId is > 0 ? directoryId : null,
          CustomerId = customerId,
          Action = DlpScanActions.CreateExternalLink,
          SkipEnqueue = true
        };

        _singleRmqBus.Publish(message);
      }
      catch (Exception ex)
      {
        throw new ApiException(ApiStatusCode.BadRequest, $"Не удалось инициировать DLP-проверку файла {fileId}: {ex.Message}");
      }
    }

    /// <summary>
    /// Logs the given user in through MultiLogin with their stored login and password hash, the
    /// client IP and the API context. It then sets auth and device cookies on "." plus the
    /// configured domain so subdomains share them, and returns a redirect.
    /// </summary>
    public ContentResult GetAuthRedirectAndAddCookies(HttpContext context, GetLinkRequest request, LinkItem link, User user)
    {
      var model = new LoginRequest
                  {
                      Ip = context.Request.GetIp(),
                      Login = user.Login,
                      PasswordHash = user.PasswordHash,
                      ApiContext = context.Request.GetApiContext()
                  };
      // The device id comes from the device cookie when present and non-empty, otherwise from a
      // new Guid, so there is a value to put in the device cookie set below.
      if (string.IsNullOrEmpty(model.DeviceId))
      {
        if (context.Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
        {
          model.DeviceId = context.Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
        }

        if (string.IsNullOrEmpty(model.DeviceId))
        {
          model.DeviceId = Guid.NewGuid().ToString();
        }
      }

      // The domain setting falls back to the default. It is prefixed with a dot for both cookies
      // and compared without the dot in IsAllowedRedirect.
      var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);

      var response = _registrationManager.MultiLogin(model);
      context.Response.AddAuthCookie(response.Tokens, "." + domain);
      context.Response.AddDeviceCookie(context.Request, "." + domain, model.DeviceId);

      var adminUrl = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
      // A missing or disallowed redirect falls back to the admin URL.
      var redirectUrl = request.Redirect != null && IsAllowedRedirect(request.Redirect, domain, adminUrl)
        ? request.Redirect
        : adminUrl;
      return Controllers.Helpers.RedirectHelper.GetRedirectResult(redirectUrl);
    }

    private static bool IsAllowedRedirect(string url, string domain, string adminUrl)
    {
      var value = url.Trim();
      if (value.Length == 0 || value.Contains('\\') || value.StartsWith("//"))
      {
        return false;
      }

      if (Uri.TryCreate(value, UriKind.Relative, out _))
      {
        return true;
      }

      if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
          || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
      {
        return false;
      }

      var host = uri.Host;
      // Leading dots are stripped so that both the exact host and the "." + domain suffix test
      // work. An empty domain skips straight to the admin-host check.
      var cookieDomain = domain?.Trim().TrimStart('.');
      if (!string.IsNullOrEmpty(cookieDomain)
          && (host.Equals(cookieDomain, StringComparison.OrdinalIgnoreCase)
              || host.EndsWith("." + cookieDomain, StringComparison.OrdinalIgnoreCase)))
      {
        return true;
      }

      // An admin URL that does not parse as absolute denies every absolute target not already
      // matched.
      return Uri.TryCreate(adminUrl, UriKind.Absolute, out var admin)
             && host.Equals(admin.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blocks on the async file fetch. Item1 is the stream and Item2 the file metadata. It returns
    /// null when there is no stream, and keeps the download name only when download is requested.
    /// </summary>
    public FileStreamResultLocal GetFileStreamResult(LinkItem link, CancellationToken cancellationToken,
      bool download = false)
    {
      var tuple = _fileService.GetAsync(link.EntityId, cancellationToken).Result;
      if (tuple?.Item1 != null)
      {
        var file = tuple.Item2;
        var result = new FileStreamResultLocal(tuple?.Item1, file.MimeType, download)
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

    /// <summary>
    /// The user is passed by ref. When it is null, it is replaced with the attachment's owner, and
    /// the caller sees that owner afterwards. The message is fetched before this replacement, with
    /// the original user.
    /// </summary>
    public FileStreamResultLocal GetEmailAttachmentFileResult(GetLinkRequest request, ref User currentUser, LinkItem link)
    {
      var attach = _emailService.GetMessageAttachment(link.EntityId, currentUser, true);
      if (attach != null)
      {
        var msgOld = _emailMessageService.GetMessage(attach.MessageId, currentUser, true);
        if (currentUser == null)
        {
          currentUser = _userRepository.Get(attach.OwnerId);
        }

        FileStreamResultLocal result;
        // An attachment stored as a file is streamed from file storage with download set to true.
        // Otherwise the content is read from the message by file name, and request.Download is
        // honoured.
        if (attach.FileId.HasValue)
        {
          var tuple = _fileService.GetAsync(attach.FileId.Value, CancellationToken.None).Result;
          var file = tuple.Item2;

          result = new FileStreamResultLocal(tuple.Item1, file.MimeType, true)
                   {
            FileDownloadName = file.Name,
            EnableRangeProcessing = true
                   };
        }
        else
        {
          var attachment = _emailMessageService.GetAttachments(msgOld.Id, msgOld.FolderId, currentUser, attach.FileName);
          result = new FileStreamResultLocal(attachment.Stream, attachment.MimeType, request.Download)
                   {
                     FileDownloadName = attachment.FileName,
                     EnableRangeProcessing = true
                   };
        }

        // In both branches the name survives only for downloads.
        if (!request.Download)
        {
          result.FileDownloadName = null;
        }

        return result;
      }

      return null;
    }

    public FileStreamResultLocal GetDocumentFileStreamResult(HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
      ArgumentNullException.ThrowIfNull(context, nameof(context));
      ArgumentNullException.ThrowIfNull(link, nameof(link));
      ArgumentNullException.ThrowIfNull(request, nameof(request));


      // Changes the caller's link object: NotLastVersion is the inverse of the request's
      // LastVersion flag.
      link.NotLastVersion = !request.LastVersion;
      // RequestAborted is cancelled when the client disconnects, which stops the download.
      return _localDocumentService.DownloadByLink(link, context.RequestAborted, currentUser, request.Download, context.Request.GetApiContext());
    }

    public ShareEntityRequest ShareEntity(
      HttpContext context,
      User userInDatabase,
      User currentUser,
      LinkItem link)
    {
      // Refuses an anonymous caller or a missing stored user before anything is shared.
      ChekUser(userInDatabase, currentUser, link);
      // Grants the current user the link's access type on its single entity, with userInDatabase
      // set as the request's acting user. The built request is returned to the caller.
      var request = new ShareEntityRequest
                    {
                        EntityType = link.EntityType,
                        Ids = new List<long> { link.EntityId },
                        Type = link.AccessType,
                        UserIds = new List<long> { currentUser.Id },
                        User = userInDatabase,
                        ApiContext = context.Request.GetApiContext()
                    };
      _sharedService.ShareEntity(request);
      return request;
    }

    public ProjectModel ShareProject(
      HttpContext context,
      User userInDatabase,
      User currentUser,
      LinkItem link)
    {
      ChekUser(userInDatabase, currentUser, link);
      // The project is loaded before sharing, so an unknown id fails with BadRequest and nothing
      // is shared. The short model loaded here is what is returned.
      var dataModel = _projectService.GetProjectShort(link.EntityId);
      if (dataModel == null)
      {
        throw new ApiException(ApiStatusCode.BadRequest, $"Project not found {link.EntityId}");
      }

      var request = new ShareEntityRequest
                    {
                        EntityType = link.EntityType,
                        Ids = new List<long> { link.EntityId },
                        Type = link.AccessType,
                        UserIds = new List<long> { currentUser.Id },
                        User = userInDatabase,
                        ApiContext = context.Request.GetApiContext()
                    };
      _sharedService.ShareEntity(request);
      return dataModel;
    }

    /// <summary>
    /// Builds an anonymous response with a link summary, the mapped link data and, per entity type,
    /// a model. The password is never returned, only whether one is set. Only documents fill jwt,
    /// payload and version. Types not listed, or a null model, give the shorter shape without
    /// model, jwt and payload.
    /// </summary>
    public object GetInfoResponseByLinkEntityType(
      GetLinkInfoRequest request,
      LinkItem link,
      User currentUser)
    {
      ArgumentNullException.ThrowIfNull(link, nameof(link));

      var jwt = string.Empty;
      object payload = null;
      object model = null;
      long version = 0;
      var linkDataModel = _linkService.GetMapLink(link);
      
      switch (link.EntityType)
      {
        case EntityTypes.EmailAttachment:
          model = _emailService.GetMessageAttachment(link.EntityId, currentUser);
          if (model == null)
          {
            throw new ApiException(ApiStatusCode.NotFound, $"Email attachment not found {link.EntityId}");
          }

          break;
        case EntityTypes.File:
          var fileModel = _fileService.GetFileInfo(link.EntityId);
          if (fileModel == null)
          {
            throw new ApiException(ApiStatusCode.NotFound, $"File not found {link.EntityId}");
          }

          // Exposes a fixed set of file fields. FileId repeats Id.
          model = new
                  {
                      fileModel.Id,
                      fileModel.Name,
                      fileModel.OwnerId,
                      FileId = fileModel.Id,
                      fileModel.MimeType,
                      fileModel.Size,
                      fileModel.Timestamp,
                      fileModel.Description
                  };
          break;
        case EntityTypes.Document:
          // The edit response carries the editor token and payload. The document's FileId becomes
          // the version reported in the link data.
          var res = _linkService.GetEditResponse(new GetPayloadRequest
                                                 {
                                                     Id = link.EntityId,
                                                     Link = link,
                                                     User = currentUser,
                                                     DataModel = linkDataModel,
                                                     EditorType = request.EditorType
                                                 });
          jwt = res.Link.Jwt;
          payload = res.Link.Payload;
          model = res.Document;
          version = res.Document?.FileId ?? 0;
          break;
        case EntityTypes.Folder:
          var directoryModel = _documentDirectoryRepository
            .Get(new List<long> { link.EntityId })
            .FirstOrDefault();
          if (directoryModel == null)
          {
            throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {link.EntityId}");
          }

          model = directoryModel;
          break;

        case EntityTypes.Project:
          var projectModel = _projectService.GetProjectShort(link.EntityId);
          if (projectModel == null)
          {
            throw new ApiException(ApiStatusCode.NotFound, $"Project not found {link.EntityId}");
          }

          // An anonymous caller keeps the access type as loaded. The owner gets Owner; anyone else
          // gets their highest rights, computed from the stored user record.
          if (currentUser != null)
          {
            if (currentUser.Id == projectModel.OwnerId)
            {
              projectModel.AccessType = AccessType.Owner;
            }
            else
            {
              var storedUser = _userRepository.Get(currentUser.Id);
              var accessRights = _projectService.GetMaxAccessRights(storedUser, link.EntityId);
              projectModel.AccessType = accessRights?.Type;
            }
          }

          model = projectModel;
          break;
      }

      // Only a positive version overrides the link data's version, so a document without a file id
      // leaves it untouched.
      if (version > 0)
      {
        linkDataModel.Version = version;
      }

      if (model == null)
      {
        return new
               {
                   link = new
                          {
                              link.EntityId,
                              link.UserId,
                              link.LifeTime,
                              link.Id,
                              link.Version,
                              link.AccessType,
                              link.EntityType,
                              link.VersionUid,
                              HasPassword = !string.IsNullOrEmpty(link.Password)
                          },
                   linkDataModel
               };
      }

      return new
             {
                 link = new
                        {
                            link.EntityId,
                            link.UserId,
                            link.LifeTime,
                            link.Id,
                            link.Version,
                            link.AccessType,
                            link.EntityType,
                            link.VersionUid,
                            HasPassword = !string.IsNullOrEmpty(link.Password),
                            jwt,
                            payload
                        },
                 model,
                 linkDataModel
             };
    }
  
    public void CheckLinkLifetime(HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
      CheckLinkLifetimeInternal(context, request, currentUser, link);
    }

    /// <summary>
    /// For documents and folders, only ids the user owns are kept; ids of any other type pass
    /// through unchanged. If none remain, the call fails with NotAcceptable. Results can be
    /// filtered by lifetime afterwards, and aliases are filled on the returned items.
    /// </summary>
    public List<LinkItem> GetLinksByIds(GetLinksListRequest request, User currentUser)
    {
      var ids = request.Ids;
      if (request.EntityType != null)
      {
        switch (request.EntityType.Value)
        {
          case EntityTypes.Document:
            ids = _documentService.HasRightsToDocuments(currentUser, AccessType.Owner, request.Ids);
            break;

          case EntityTypes.Folder:
            var idsAfter = new List<long>();
            // Folders are checked one call per id, and the original order is kept.
            foreach (var id in ids)
            {
              if (_directoryService.HasRightsToDirectory(id, currentUser, AccessType.Owner))
              {
                idsAfter.Add(id);
              }
            }

            ids = idsAfter;
            break;
        }
      }

      if (!ids.FastAny())
      {
        throw new ApiException(ApiStatusCode.NotAcceptable, "Only full access rights can access to External link");
      }

      // The TwoHours lifetime list is passed as a fixed repository argument, whatever lifetime the
      // request asks for.
      var result = _linkItemRepository.GetLinks(
          ids,
          request.EntityType.Value,
          null,
          new List<LinkLifeTimeType> { LinkLifeTimeType.TwoHours });

      if (request.LifeTime != null)
      {
        result = result.Where(x => x.LifeTime == request.LifeTime.Value).ToList();
      }

      _shortLinkService.PopulateAliases(result);
      return result;
    }

    /// <summary>
    /// Throws NotAcceptable when the user cannot reach the linked item. Folders are checked by
    /// loading their tree for the user, and unlisted types are not checked.
    /// </summary>
    public void CheckLinkRightsByType(string uid, User currentUser, LinkItem link)
    {
      switch (link.EntityType)
      {
        case EntityTypes.File:
          {
            // With CheckAccessRights on, a null result means the user cannot see the file.
            var result = _fileService.GetFileInfo(new FileRequest
                                                  {
                                                      CheckAccessRights = true,
                                                      Id = link.EntityId,
                                                      User = currentUser
                                                  });
            if (result == null)
            {
              throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to link " + uid);
            }
          }
          break;

        case EntityTypes.EmailAttachment:
          {
            var result = _emailService.GetMessageAttachment(link.EntityId, currentUser);
            if (result == null)
            {
              throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to link " + uid);
            }
          }
          break;

        case EntityTypes.ProjectAttachment:
          {
            var attachment = _projectService.GetAttachment(link.EntityId, currentUser);
            if (attachment == null)
            {
              throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to link " + uid);
            }
          }
          break;

        case EntityTypes.Document:
        case EntityTypes.ProjectDocument:
          {
            // Documents need at least the link's own access type, not ownership. An empty result
            // means access is refused.
            var documents = _documentService.HasRightsToDocuments(
              currentUser,
              link.AccessType,
              new List<long> { link.EntityId });
            if (!documents.FastAny())
            {
              throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to link " + uid);
            }
          }
          break;

        case EntityTypes.Folder:
          {
            _directoryService.GetDirectoryTree(new DocumentDirectoryRequest
                                               {
                                                   Id = link.EntityId,
                                                   User = currentUser
                                               });
          }
          break;
      }
    }

    /// <summary>
    /// Fetches with checkAccess set to false, so this method makes no rights check of its own. The
    /// stream is shaped as in GetFileStreamResult.
    /// </summary>
    public FileStreamResultLocal GetProjectAttachmentStream(LinkItem link, User user, bool download)
    {
      ArgumentNullException.ThrowIfNull(link, nameof(link));

      var tuple = _projectService.GetAttachmentStream(link.EntityId, user, checkAccess: false);
      if (tuple?.Item1 != null)
      {
        var file = tuple.Item2;
        var result = new FileStreamResultLocal(tuple?.Item1, file.MimeType, download)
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

    public ProjectAttachment GetProjectAttachment(LinkItem link, User user)
    {
      ArgumentNullException.ThrowIfNull(link, nameof(link));
      
      return _projectService.GetAttachment(link.EntityId, user);
    }

    /// <summary>
    /// Loads the link for the current user and runs the rules check for documents and folders. It
    /// then overwrites access, lifetime and URL type. Expiration changes only to a future date: a
    /// null or past date keeps the old value, unlike GenerateLink, which clears a past one. Saving
    /// goes through the alias service when ShortHost is requested.
    /// </summary>
    public LinkItem EditLink(EditLinkRequest request, User currentUser)
    {
      ArgumentNullException.ThrowIfNull(request, nameof(request));

      ValidateUrlType(request.UrlType);

      var link = _linkService.GetLink(request.Id, currentUser);
      switch (link.EntityType)
      {
        case EntityTypes.Document:
        case EntityTypes.Folder:
          _sharedService.CheckExternalLinkRules(link.EntityType, link.EntityId, currentUser, request.Password,
            request.ExpirationDate, request.AccessType);
          break;
      }

      link.AccessType = request.AccessType;
      if (request.ExpirationDate != null)
      {
        // A date one day ahead replaces the stored one; a date one day ago is ignored.
        if (request.ExpirationDate.Value > DateTime.UtcNow)
        {
          link.ExpirationDate = request.ExpirationDate;
        }
      }

      link.LifeTime = request.LifeTime;
      link.UrlType = request.UrlType;

      if (request.UrlType.HasFlag(LinkUrlType.ShortHost))
      {
        _shortLinkService.SaveLinkWithAlias(link, currentUser);
      }
      else
      {
        _linkItemRepository.Save(link);
      }
      // The log reads currentUser.Id directly, so a user is needed here.
      _logger.LogInformation(
        "Изменена внешняя ссылка. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};ModifiedByUserId={ModifiedByUserId};LinkFormat={LinkFormat}",
        link.Id,
        link.EntityType,
        link.EntityId,
        currentUser.Id,
        request.UrlType);

      return link;
    }

    /// <summary>
    /// The range check compares the enum's underlying values, so it depends on StandardRoot and
    /// StandardAndShortRoots being the lowest and highest accepted values.
    /// </summary>
    private static void ValidateUrlType(LinkUrlType urlType)
    {
      if (urlType < LinkUrlType.StandardRoot || urlType > LinkUrlType.StandardAndShortRoots)
      {
        throw new ApiException(ApiStatusCode.BadRequest, "Некорректный тип URL внешней ссылки");
      }
    }

    /// <summary>
    /// The anonymous caller is checked first, so when both are missing the error is NotAcceptable
    /// rather than BadRequest.
    /// </summary>
    private static void ChekUser(User userInDatabase, User currentUser, LinkItem link)
    {
      if (currentUser == null)
      {
        throw new ApiException(ApiStatusCode.NotAcceptable, "Can not use link without user");
      }

      if (userInDatabase == null)
      {
        throw new ApiException(ApiStatusCode.BadRequest, $"User not found {link.UserId}");
      }
    }

    /// <summary>
    /// Only anonymous callers are limited; a null link or a signed-in user passes. Default-lifetime
    /// documents need a non-empty Secure value and a User-Agent containing "Node.js", and Secure
    /// must decrypt and deserialize into EncryptAccessInfo. OnlyForRegisteredUsers is always
    /// refused, and every other lifetime or entity type passes.
    /// </summary>
    private void CheckLinkLifetimeInternal(HttpContext context, GetLinkRequest request, User currentUser, LinkItem link)
    {
      if (link != null)
      {
        if (currentUser == null)
        {
          switch (link.LifeTime)
          {
            case LinkLifeTimeType.Default:
              if (link.EntityType == EntityTypes.Document)
              {
                var userAgent = context.Request.Headers["User-Agent"].ToString();
                if (userAgent == null || string.IsNullOrWhiteSpace(request.Secure) || !userAgent.Contains("Node.js"))
                {
                  throw new ApiException(ApiStatusCode.NotAcceptable,
                    "Access denied this link is internal (only for)");
                }

                if (!string.IsNullOrWhiteSpace(request.Secure))
                {
                  // A null deserialization result is refused with NotAcceptable. The decrypted
                  // model is used only for this check.
                  var decrypted = _cryptoStorageService.Decrypt(request.Secure);
                  var model = JsonConvert.DeserializeObject<EncryptAccessInfo>(decrypted);
                  if (model == null)
                  {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied this link is internal");
                  }
                }
              }
              break;
            case LinkLifeTimeType.OnlyForRegisteredUsers:
              throw new ApiException(ApiStatusCode.NotAcceptable, "Access denied to internal link");
          }
        }
      }
    }
  }
}
