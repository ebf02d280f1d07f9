/*
 * Serves the HTTP endpoints for documents: reading, versions and editor history, sharing, delete,
 * restore, move and copy, DLP checks, downloads, conversion, whole, chunked and URL uploads,
 * editor sessions, and the save callbacks of the Document Server. Most actions check their
 * arguments, call the document services with the caller taken from the base controller, and wrap
 * the result in Ok. Actions that change directory contents then clear the shared directory-listing
 * cache. EditRights and ValidateAccess work as a pair on shared links: ValidateAccess checks the
 * password and writes the validated cookie, and EditRights reads that cookie before it opens an
 * editor. UploadCallback first finds the authors of the changes, then confirms their write access
 * through EnsureUploadCallbackWriteAccess, and only then stores the new version and records user
 * actions.
 */
namespace Storage.Server.Controllers.Controllers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Контроллер документов
/// </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class DocumentsController : BaseController2
{
    private readonly ILocalDocumentService _localDocumentService;
    private readonly ILinkService _linkService;
    private readonly IUserRepository _userRepository;
    private readonly IDocumentService _documentService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds recent delete requests under keys of the form "doc_{id}", so that a repeated delete of
    /// the same document within the cache lifetime is dropped before it reaches the service.
    /// </summary>
    private readonly ICache<string, string> _cacheDelete;
    private readonly IUserActionService _actionService;
    private readonly IDeviceManager _deviceManager;
    private readonly DocumentPartialUploadService _documentPartialUploadService;
    /// <summary>
    /// Holds directory listings; this controller never reads it, and only empties it as a whole
    /// through ClearCache after an action changes documents.
    /// </summary>
    private readonly ICache<string, List<DocumentDirectoryDataModel>> _cache;
    private readonly IConvertFileService _convertFileService;
    private readonly ISharedLinkAccessService _sharedLinkAccessService;
    private readonly IJwtManager _jwtManager;
    /// <summary>
    /// Query key that the upload actions read when the shared-link uid did not arrive by form or
    /// header; Reference also uses it to find the uid in a lowercased editor URL.
    /// </summary>
    private const string UidName = "uid";
    /// <summary>
    /// Request header that carries the total byte size of a chunked upload; UploadPartial parses it
    /// as a long for every chunk.
    /// </summary>
    private const string FileSizeName = "FileSize";
    /// <summary>
    /// Page template whose single {0} placeholder OldLink fills with the target address; the inline
    /// script replaces the browser location, so the client is sent on with no server redirect
    /// status.
    /// </summary>
    private string _html = "<html><body><form><div></div></form><script>window.location.replace(\"{0}\"); </script></body></html>";

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="localDocumentService">сервис локальных документов</param>
    /// <param name="linkService">Сервис ссылок</param>
    /// <param name="userRepository">user</param>
    /// <param name="documentService">Интерфейс для работы с документами</param>
    /// <param name="messageSettingsService">Сервис параметров</param>
    /// <param name="linkItemRepository"></param>
    /// <param name="logger"></param>
    /// <param name="cacheDelete">Кеш</param>
    /// <param name="actionService">userAction</param>
    /// <param name="deviceManager"></param>
    /// <param name="documentPartialUploadService">Загрузка файлов по частям</param>
    /// <param name="cache"></param>
    /// <param name="convertFileService"></param>
    /// <param name="sharedLinkAccessService">Сервис доступа по внешней ссылке</param>
    /// <param name="jwtManager">JWT-менеджер Document Server</param>
    public DocumentsController(
        ILocalDocumentService localDocumentService,
        ILinkService linkService,
        IUserRepository userRepository,
        IDocumentService documentService,
        IMessageSettingsService messageSettingsService,
        ILinkItemRepository linkItemRepository,
        ILogger<DocumentsController> logger,
        ICache<string, string> cacheDelete,
        IUserActionService actionService,
        IDeviceManager deviceManager,
        DocumentPartialUploadService documentPartialUploadService,
        ICache<string, List<DocumentDirectoryDataModel>> cache,
        IConvertFileService convertFileService,
        ISharedLinkAccessService sharedLinkAccessService,
        IJwtManager jwtManager)
    {
        // Dependencies are stored as they are passed in, with no null checks, so a missing one
        // fails only when the first action that uses it runs.
        _localDocumentService = localDocumentService;
        _linkService = linkService;
        _userRepository = userRepository;
        _documentService = documentService;
        _messageSettingsService = messageSettingsService;
        _linkItemRepository = linkItemRepository;
        _logger = logger;
        _cacheDelete = cacheDelete;
        _actionService = actionService;
        _deviceManager = deviceManager;
        _documentPartialUploadService = documentPartialUploadService;
        _cache = cache;
        _convertFileService = convertFileService;
        _sharedLinkAccessService = sharedLinkAccessService;
        _jwtManager = jwtManager;
    }

    /// <summary>
    /// Метод просмотра
    /// </summary>
    /// <param name="request">Модель запроса</param>
    /// <returns></returns>
    [HttpPost]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Get([FromBody] Models.Documents.DocumentRequestModel request)
    {
        // The permission attribute has already resolved the documents named in the body; the
        // service receives the body and the signed-in user and decides what to return.
        var result = _localDocumentService.Get(request, CurrentIdentity.User);
        return Ok(result);
    }

    /// <summary>
    /// Метод просмотра с получением пути где лежит файл
    /// </summary>
    /// <param name="id">id записи</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetPath")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GetPath(long id)
    {
        // The service answers with the location of the document's file, worked out from the
        // document id and the user.
        var path = _localDocumentService.GetPath(id, CurrentIdentity.User);
        return Ok(path);
    }

    /// <summary>
    /// Метод получения документа или пути к документу
    /// </summary>
    /// <param name="dirId">?</param>
    /// <param name="fileId">?</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetDocPath")]
    [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult GetDocPath(long dirId, long fileId)
    {
        // The service overload takes fileId before dirId, the reverse of the query order, so keep
        // the arguments in this order when editing.
        var path = _localDocumentService.GetPath(fileId, dirId, CurrentIdentity.User);
        return Ok(path);
    }

    /// <summary>
    /// Метод просмотра
    /// </summary>
    /// <param name="id">id документа</param>
    /// <returns></returns>
    [HttpGet]
    [Route("")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Get(long id)
    {
        var result = _localDocumentService.Get(id, CurrentIdentity.User);
        return Ok(result);
    }

    /// <summary>
    /// Получить ссылку на документ
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("OldLink")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult OldLink(long id)
    {
        // Asks the service for a link id for the document; it becomes the id query value of the
        // target address.
        var linkId = _localDocumentService.GetOldLink(id, CurrentIdentity.User);
        // Reads the site URL setting and passes the request host along as a second argument.
        var url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent(), null);

        // The target is the site URL followed by "/doc.html?id=" and the link id; for link id 42
        // the page script goes to "{site}/doc.html?id=42".
        var result = new ContentResult
        {
            Content = string.Format(CultureInfo.InvariantCulture, _html, url + $"/doc.html?id={linkId}"),
            ContentType = "text/html",
            StatusCode = 200
        };

        return result;
    }

    /// <summary>
    /// Получить список версий документа
    /// </summary>
    /// <param name="id">Id документа</param>
    /// <param name="fileId">Id версий</param>
    /// <param name="offset">Отступ</param>
    /// <param name="count">Число</param>
    /// <returns></returns>
    [HttpGet]
    [Route("Versions")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult GetVersions(long id, long? fileId = null, int? offset = null, int? count = null)
    {
        // Read access is checked here as well as by the attributes, and any document the user may
        // read passes the check.
        var user = CurrentIdentity.User;
        var has = _documentService.HasRightsToDocuments(user, AccessType.Read, [id]);
        // The rights call returns the readable ids out of the single id passed, so an empty result
        // means the user cannot read this document.
        if (!has.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
        }
        
        var influences = _documentService.GetVersions(id);
        
        // Narrows the list to the versions of one file when fileId is given; the list can end up
        // empty.
        if (fileId != null)
        {
            influences = influences.Where(x => x.FileId == fileId.Value).ToList();
        }
            
        // Paging runs only when offset or count is sent: a missing offset means 0 and a missing
        // count means 20. So offset=40 alone gives versions 41 to 60, and with neither value the
        // whole list is returned.
        if (count.HasValue || offset.HasValue)
        {
            influences = influences.Skip(offset.GetValueOrDefault()).Take(count.GetValueOrDefault(20)).ToList();
        }
        
        return Ok(influences);
    }

    /// <summary>
    /// Получает компактную IRIS-историю версий документа для editor-окна истории.
    /// </summary>
    /// <param name="id">Идентификатор документа.</param>
    /// <param name="offset">Смещение выборки последних изменений.</param>
    /// <param name="count">Количество последних изменений.</param>
    /// <returns>История версий Document Server для активной ветки или ошибка доступа/выборки.</returns>
    [HttpGet]
    [Route("EditorHistory")]
    public IActionResult GetEditorHistory(long id, int offset = 0, int count = 100)
    {
        // There is no permission attribute here, so the rights check and the default paging of 0
        // and 100 are applied by the document service.
        return Ok(_documentService.GetEditorHistory(id, CurrentIdentity.User, offset, count));
    }

    /// <summary>
    /// Получает данные выбранной версии для открытия в editor-окне истории.
    /// </summary>
    /// <param name="id">Идентификатор документа.</param>
    /// <param name="versionId">Идентификатор версии из IRIS-истории.</param>
    /// <returns>Данные версии с подписанным токеном.</returns>
    [HttpGet]
    [Route("EditorHistoryData")]
    public IActionResult GetEditorHistoryData(long id, long versionId)
    {
        // The service finds the version inside the document's history for this user; a wrong pair
        // of ids fails inside that call.
        var user = CurrentIdentity.User;
        var historyVersion = _documentService.GetEditorHistoryVersion(id, versionId, user);
        // Builds the plain dictionary the editor expects; every "url" is a fresh read link made by
        // CreateEditorVersionUrl.
        var historyData = new Dictionary<string, object>
        {
            ["fileType"] = historyVersion.FileType,
            ["key"] = historyVersion.Key,
            ["url"] = CreateEditorVersionUrl(id, historyVersion.VersionId, user),
            ["version"] = historyVersion.Version,
            ["versionId"] = historyVersion.VersionId
        };

        // Without a previous version the editor gets no comparison data, so changesUrl is added
        // only inside this branch even when ChangesFileId has a value.
        if (historyVersion.Previous != null)
        {
            historyData["previous"] = new Dictionary<string, object>
            {
                ["fileType"] = historyVersion.Previous.FileType,
                ["key"] = historyVersion.Previous.Key,
                ["url"] = CreateEditorVersionUrl(id, historyVersion.Previous.VersionId, user)
            };

            if (historyVersion.ChangesFileId.HasValue)
            {
                historyData["changesUrl"] = CreateEditorVersionUrl(id, historyVersion.ChangesFileId.Value, user);
            }
        }

        // The token is computed over the dictionary as it stands at this point, so it does not
        // cover itself; any key added after this line would be missing from the signed payload.
        historyData["token"] = _jwtManager.Encode(historyData);

        return Ok(historyData);
    }

    /// <summary>
    /// Восстанавливает документ в состояние выбранной версии.
    /// </summary>
    /// <param name="request">Параметры восстановления версии.</param>
    /// <returns>Обновленная модель документа.</returns>
    [HttpPost]
    [Route("RestoreVersion")]
    public IActionResult RestoreVersion([FromBody] Controllers.Entities.RestoreDocumentVersionRequest request)
    {
        // A null body throws ArgumentNullException instead of giving a model-style bad request.
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // All three ids must be positive; zero or a negative value in any of them gives 400 before
        // the service is called.
        if (request.DocumentId <= 0 || request.VersionId <= 0 || request.ExpectedCurrentFileId <= 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Некорректные параметры восстановления версии");
        }

        // The expected current file id is passed through unchanged, together with the target
        // version, for the service to use.
        var result = _documentService.RestoreVersion(
            request.DocumentId,
            request.VersionId,
            request.ExpectedCurrentFileId,
            CurrentIdentity.User);

        return Ok(result);
    }

    /// <summary>
    /// Saves a new read link on every call, tied to one file version through Version and expiring
    /// four hours from now in UTC. Its uid is a new GUID, so a single history request can save up
    /// to three links.
    /// </summary>
    private string CreateEditorVersionUrl(long documentId, long fileId, User user)
    {
        var link = _linkService.Save(
            new LinkItem
            {
                EntityId = documentId,
                EntityType = EntityTypes.Document,
                AccessType = AccessType.Read,
                LifeTime = LinkLifeTimeType.Entity14d,
                UserId = user.Id,
                Version = fileId,
                Uid = Guid.NewGuid().ToString(),
                ExpirationDate = DateTime.UtcNow.AddHours(4)
            },
            user);

        // Maps the saved link and returns only its internal URL, which the editor uses to fetch
        // that version's file.
        return _linkService.GetMapLink(link).InternalUrl;
    }

    /// <summary>
    /// Метод поиска
    /// </summary>
    /// <param name="text">Текст для поиска</param>
    /// <param name="directoryId">Директория</param>
    /// <param name="field">Поле для поиска</param>
    /// <returns></returns>
    [HttpGet]
    [Route("Search")]
    public IActionResult Search(string text, long? directoryId = null, SearchField field = SearchField.Name)
    {
        // There is no permission attribute; a null directoryId is passed on as null and searching
        // within the user's reach is left to the service.
        var result = _localDocumentService.Search(text, CurrentIdentity.User, directoryId, field);
        return Ok(result);
    }

    /// <summary>
    /// Метод просмотра содержимого документа
    /// </summary>
    /// <param name="id">id документа</param>
    /// <returns></returns>
    [HttpGet]
    [Route("Read")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Read(long id)
    {
        // Returns the document's content as the service reads it for this user.
        var result = _localDocumentService.Read(id, CurrentIdentity.User);
        return Ok(result);
    }

    /// <summary>
    /// Поделиться документами, доступно всем
    /// </summary>
    /// <param name="request">Модель запроса</param>
    /// <returns></returns>
    [HttpPost]
    [Route("ShareBulk")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult ShareBulk([FromBody] Controllers.Entities.MassOperationRequest[] request)
    {
        // A missing array gives 400. An empty array saves nothing and still answers true.
        if (request == null)
        {
            return BadRequest();
        }

        // Items are validated and saved one after another, so an error in a later item throws
        // after the earlier items are already shared.
        foreach (var item in request)
        {
            ShareMethod(item);
        }

        return Ok(true);
    }

    /// <summary>
    /// Сохранить действие Document Server для документа
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("Action")]
    public IActionResult SaveAction([FromBody] DocumentServerActionRequest request)
    {
        // A missing body gives 400 before the user is set.
        if (request == null)
        {
            return BadRequest();
        }

        // The signed-in user replaces any user sent in the body, so the action is always recorded
        // for the caller.
        request.User = CurrentUser;

        var result = _documentService.SaveAction(request);
        return Ok(result);
    }

    /// <summary>
    /// Поделиться документом, доступно всем
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("Share")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Share([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // A null body reaches ValidateShare, which throws a 400 ApiException.
        ShareMethod(request);
        return Ok(true);
    }

    /// <summary>
    /// Проверка необходимости DLP-скана файла перед скачиванием или прикреплением.
    /// </summary>
    /// <param name="request">Запрос DLP-проверки.</param>
    /// <returns>Результат DLP-проверки.</returns>
    [AllowAnonymous]
    [HttpPost]
    [Route("DlpCheck")]
    public IActionResult CheckFileNeedScan([FromBody] FileDlpScanRequest request)
    {
        // The action allows anonymous callers, so CurrentUser can be null below and every use of
        // it is null-conditional.
        if (request == null)
        {
            return BadRequest();
        }

        // Download checks go through their own service call, which takes the whole request and the
        // user.
        if (request.Action == DlpScanActions.Download)
        {
            var downloadResult = _documentService.GetFileDownloadScanStatus(request, CurrentUser);
            return Ok(downloadResult);
        }

        // The customer id is sent only for AttachGdApp; for other actions, and for anonymous
        // callers, the service gets null.
        var customerId = request.Action == DlpScanActions.AttachGdApp ? CurrentUser?.CustomerId : null;
        // The API module of the caller's context is null when there is no user or no context.
        var module = CurrentUser?.ApiContext?.Module;

        // The ternary passes customerId as it is, whether it holds a value or not.
        var result = _documentService.CheckFileNeedScan(
            request.DocumentId,
            request.FileId,
            request.DirectoryId,
            customerId.HasValue ? customerId.Value : default(long?),
            request.Action,
            module);
        return Ok(result);
    }

    /// <summary>
    /// Проверка необходимости DLP-сканирования файлов или директорий.
    /// </summary>
    /// <param name="request">Запрос проверки.</param>
    /// <returns>Результат проверки BFS.</returns>
    [HttpPost]
    [Route("DlpCheckBatch")]
    public IActionResult CheckBatchNeedScan([FromBody] BatchDlpScanRequest request)
    {
        // Checks run in this order: missing body, missing action, then no items; the first one
        // that fails decides the 400 message.
        if (request == null)
        {
            return BadRequest("Запрос не может быть пустым");
        }

        if (request.Action == DlpScanActions.None)
        {
            return BadRequest("Не задано действие для DLP-проверки.");
        }

        // A list counts as empty when it is null or has no entries, because a null Count compared
        // with 0 is false; the request needs at least one list with an entry.
        if (!(request.DocumentIds?.Count > 0) &&
            !(request.FileIds?.Count > 0) &&
                !(request.DirectoryIds?.Count > 0))
        {
            return BadRequest("Не заданы элементы для DLP-проверки.");
        }

        // As in CheckFileNeedScan, a null user or context gives a null module.
        var module = CurrentUser?.ApiContext?.Module;
        var result = _documentService.CheckBatchNeedScan(request, CurrentUser, module);

        return Ok(result);
    }

    /// <summary>
    /// Validation always comes before mapping, because BuildShareEntityRequest reads Ids and
    /// AccessType.Value, which would throw on null values that ValidateShare rejects.
    /// </summary>
    private void ShareMethod(Controllers.Entities.MassOperationRequest request)
    {
        ValidateShare(request);
        MapAndSaveShare(request);
    }

    /// <summary>
    /// Валидация модели
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    private static void ValidateShare(Controllers.Entities.MassOperationRequest request)
    {
        // Every failure here throws a 400 ApiException, which stops a bulk loop at the item that
        // failed.
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");
        }

        // Only null is rejected here; an empty Ids list passes and is sent to the service as an
        // empty list.
        if (request.Ids == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Ids can not be empty");
        }

        // One recipient list is enough; the request is rejected only when both user ids and role
        // ids are null.
        if (request.ToUserIds == null && request.ToRoleIds == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "ToUserIds or ToRoleIds can not be empty");
        }

        // The unshare path calls this same check, so AccessType must be present there too even
        // though the unshare request never uses it.
        if (request.AccessType == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "AccessType can not be empty");
        }
    }

    private void MapAndSaveShare(Controllers.Entities.MassOperationRequest request)
    {
        // Goes through the DLP-aware share call of the document service, not a plain share.
        var shareRequest = BuildShareEntityRequest(request);
        _documentService.ShareEntityWithDlp(shareRequest);
    }

    /// <summary>
    /// Builds the share request from the signed-in user and the validated body; the body is assumed
    /// to have passed ValidateShare.
    /// </summary>
    private ShareEntityRequest BuildShareEntityRequest(Controllers.Entities.MassOperationRequest request)
    {
        // Notify is forced on whenever the access type is above None, so granting any right always
        // notifies; the client's flag matters only for None. A missing Recursive means false.
        return new ShareEntityRequest
        {
            User = CurrentUser,
            Ids = request.Ids.ToList(),
            UserIds = request.ToUserIds,
            EntityType = EntityTypes.Document,
            Type = request.AccessType.Value,
            RoleIds = request.ToRoleIds,
            Notify = request.Notify || request.AccessType.Value > AccessType.None,
            ApiContext = GetApiContext(),
            Recursive = request.Recursive.GetValueOrDefault(),
        };
    }

    /// <summary>
    /// Удалить права множеству. У документов
    /// </summary>
    /// <param name="request">Модель запроса</param>
    /// <returns></returns>
    [HttpPost]
    [Route("UnShareBulk")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult UnShareBulk([FromBody] Controllers.Entities.MassOperationRequest[] request)
    {
        // A null array gives 400; each item is then validated and unshared in order, and a failure
        // stops the loop with the earlier items already revoked.
        if (request == null)
        {
            return BadRequest();
        }

        foreach (var item in request)
        {
            UnShareMethod(item);
        }

        // Unshare answers an empty 200, whereas Share answers true.
        return Ok();
    }

    /// <summary>
    /// Удалить права множеству
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("UnShare")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult UnShare([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // A null body throws a 400 through ValidateShare.
        UnShareMethod(request);
        return Ok();
    }

    /// <summary>
    /// Validation uses the share rules, so AccessType must be present even though the request built
    /// below leaves Type unset.
    /// </summary>
    private void UnShareMethod(Controllers.Entities.MassOperationRequest request)
    {
        ValidateShare(request);
        // Unlike the share request, Notify is taken as the client sent it and Recursive is not
        // set.
        var shareRequest = new ShareEntityRequest
        {
            User = CurrentUser,
            Ids = request.Ids.ToList(),
            UserIds = request.ToUserIds,
            Notify = request.Notify,
            RoleIds = request.ToRoleIds,
            EntityType = EntityTypes.Document,
            ApiContext = GetApiContext()
        };

        // The unshare call does not go through the DLP-aware path used by sharing.
        _documentService.UnShareEntity(shareRequest);
    }

    /// <summary>
    /// Получить права поделиться документом
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("GetShares")]
    public IActionResult GetShares()
    {
        // Lists the share rights for the signed-in user, with no id argument.
        var result = _localDocumentService.GetShares(CurrentUser);
        return Ok(result);
    }

    /// <summary>
    /// Удалить запись
    /// </summary>
    /// <returns>Модель</returns>
    [HttpDelete]
    [Route("")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Delete(long id)
    {
        // Wraps the single id in a mass request and calls the POST overload directly as a method,
        // so that overload's filters and attributes do not run again; IgnoreCache keeps its
        // default and the delete cache still applies.
        var request = new Controllers.Entities.MassOperationRequest { Ids = [id] };
        var result = Delete(request);
        return result;
    }

    /// <summary>
    /// Удалить запись
    /// </summary>
    /// <returns>Модель</returns>
    [HttpPost]
    [Route("Delete")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Delete([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // A missing body or a null Ids list gives 400; an empty list goes on to the service with
        // nothing to delete.
        if (request?.Ids == null)
        {
            return BadRequest();
        }

        // Collects the ids that get past the recent-delete cache; only these reach the service.
        var compared = new List<long>();
        foreach (var id in request.Ids)
        {
            // Each id is marked in the cache for 5 units as soon as it is accepted. So a second
            // delete of id 7 inside that window is skipped, and id 7 listed twice in one request
            // is sent only once.
            var key = $"doc_{id}";
            // IgnoreCache lets a client force the delete even when the key is still cached; the
            // key is then written again, which starts the window over.
            if (request.IgnoreCache || !_cacheDelete.IsExists(key))
            {
                compared.Add(id);
                _cacheDelete.SetValue(key, id.ToString(CultureInfo.InvariantCulture), 5);
            }
        }

        // The service is called even when every id was skipped, with an empty array. The false
        // argument goes into the service's third parameter as it is.
        var result = _documentService.DeleteDocument(compared.ToArray(), CurrentUser, false);
        ClearCache();
        return Ok(result);
    }

    [HttpPost]
    [Route("DeleteVersions")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult DeleteVersions([FromBody] Controllers.Entities.DocumentDeleteVersionModel request)
    {
        // A null body throws ArgumentNullException; a missing document id gives 400.
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        var documentId = request.DocumentId;
        var fileIds = request.FileIds;

        if (documentId == null)
            return BadRequest();

        // Without explicit file ids the request must say how many of the newest versions to keep.
        if (fileIds == null)
        {
            if (request.KeepLastVersionCount == null)
                return BadRequest();
            // Versions are sorted by FileId from newest to oldest and the first N are kept. With
            // files 10, 11, 12 and 13 and a keep count of 2, files 11 and 10 are deleted. When
            // nothing is left to delete the answer is false and nothing changes.
            var documentVersions = _documentService.GetVersions(documentId.Value);
            fileIds = documentVersions.OrderByDescending(x => x.FileId).Skip(request.KeepLastVersionCount.Value)
                .Select(x => x.FileId).ToArray();
            if (!fileIds.FastAny())
                return Ok(false);
        }

        // Reads the document to find its current file, which must survive.
        var document = _documentService.GetDocuments([documentId.Value]).FirstOrDefault();
        if (document == null)
            return BadRequest("document not found");

        // Deleting the current version is refused in both modes. A keep count of 0 therefore
        // always ends here, because it marks the current file too.
        if (fileIds.Contains(document.FileId))
            return BadRequest("the latest version is marked for deletion");


        // The cache is cleared only after the service call succeeds; an exception skips the clear.
        var result = _documentService.DeleteVersionDocument(documentId, CurrentIdentity.User, fileIds);
        ClearCache();
        return Ok(result);
    }

    /// <summary>
    /// clearCache
    /// </summary>
    private void ClearCache()
    {
        // Empties the whole listing cache, not only entries for the touched documents, so the next
        // listing is rebuilt from the service.
        _cache.Clear();
    }


    /// <summary>
    /// Получить список у кого есть доступ
    /// </summary>
    /// <param name="id">id записи</param>
    /// <returns></returns>
    [HttpGet]
    [Route("SharedUsers")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GetShared(long id)
    {
        // Returns who has access to the document, as the service works it out for the caller.
        var list = _localDocumentService.GetSharedUsers(CurrentUser, id);
        return Ok(list);
    }

    /// <summary>
    /// Восстановить записи из врменной корзины
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("Restore")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Restore([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // ToDirectoryId may be null and is passed to the service as it is.
        if (request?.Ids == null)
        {
            return BadRequest("IDs is empty");
        }

        var result = _documentService.RestoreDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
        ClearCache();
        return Ok(result);
    }

    /// <summary>
    /// Создать документ
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("Create")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    [AllowAnonymous]
    public IActionResult Create([FromBody] CreateDocumentRequest request)
    {
        // The action allows anonymous callers and the permission check applies to them too, so
        // CurrentUser can be null when it reaches the service; a target directory is required
        // either way.
        if (request?.DirectoryId == null)
        {
            return BadRequest("DirectoryId is empty");
        }

        // Passes the API context of the request so the service can record where the creation came
        // from.
        var result = _localDocumentService.Create(request, CurrentUser, GetApiContext());
        ClearCache();
        return Ok(result);
    }


    /// <summary>   
    /// Перемещает запись в другую запись
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("Move")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Move([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // Both checks are needed before the service call; the second null-conditional is redundant
        // after the first check and does no harm.
        if (request?.Ids == null)
        {
            return BadRequest("Ids is empty");
        }

        if (request?.ToDirectoryId == null)
        {
            return BadRequest("ToDirectoryId is null");
        }

        // The move is recorded under the DocumentMove user action type.
        var result = _documentService.MoveDocument(
            request.Ids,
            CurrentIdentity.User,
            request.ToDirectoryId,
            UserActionType.DocumentMove);
        ClearCache();
        return Ok(result);
    }

    /// <summary>
    /// Проверка на наличие дубля при перемещении
    /// </summary>
    /// <param name="request">Модель запроса</param>
    /// <returns></returns>
    [HttpPost]
    [Route("Conflict")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Conflict([FromBody] Controllers.Entities.MassOperationRequest request)
    {
        // Uses the same checks as Move, since the conflict check needs the same target.
        if (request?.Ids == null)
        {
            return BadRequest("Ids is empty");
        }

        if (request?.ToDirectoryId == null)
        {
            return BadRequest("ToDirectoryId is null");
        }

        // Only reports name clashes in the target directory and changes nothing, so the cache is
        // not cleared.
        var result = _documentService.CheckConflictDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);

        return Ok(result);
    }

    /// <summary>
    /// Проверка наличия имени файла в текущий директории. Нужен во время добавления файлов. Таким образом можно сразу клинту сказать, что есть файл создай копию, заменить файл, пропустить.
    /// </summary>
    /// <param name="name">Имя файла</param>
    /// <param name="directoryId">Id List - папки</param>
    /// <returns></returns>
    [HttpGet]
    [Route("IsExists")]
    [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult IsExists(string name, long directoryId)
    {
        // An empty name or a zero directory id gives 400; negative ids pass and go to the service.
        if (string.IsNullOrEmpty(name))
        {
            return BadRequest("name is empty");
        }

        if (directoryId == 0)
        {
            return BadRequest("directoryId can not be zero");
        }

        // Returns the service's answer on whether a file with this name already exists in the
        // directory.
        var result = _documentService.IsExistsInDirectory(directoryId, name, CurrentIdentity.User);
        return Ok(result);
    }

    /// <summary>
    ///  Найти идентификатор документа по имени файла.
    /// </summary>
    /// <param name="name">Имя файла</param>
    /// <param name="directoryId">Id List - папки</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetIdByName")]
    [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult GetIdByName(string name, long directoryId)
    {
        // Uses the same name and directory checks as IsExists.
        if (string.IsNullOrEmpty(name))
        {
            return BadRequest("name is empty");
        }

        if (directoryId == 0)
        {
            return BadRequest("directoryId can not be zero");
        }

        var result = _documentService.GetIdByName(directoryId, name, CurrentIdentity.User);
        // Wraps the answer in an object with a single result property.
        return Ok(new { result });
    }

    /// <summary>
    ///  Получить размер файла
    /// </summary>
    /// <param name="documentId">Document Id</param>
    /// <returns>The <see cref="IActionResult"/></returns>
    [HttpGet]
    [Route("GetSizeByDocumentId")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GetSizeByDocumentId(long documentId)
    {
        // Only zero is rejected; negative ids go to the service.
        if (documentId == 0)
        {
            return BadRequest("documentId can not be zero");
        }

        // The answer is wrapped in an object with a single result property.
        var result = _documentService.GetSizeByDocumentId(documentId, CurrentUser);
        return Ok(new { result });
    }

    /// <summary>
    /// Переименование документа
    /// </summary>
    /// <param name="id">Id</param>
    /// <param name="name">Новое имя</param>
    /// <returns></returns>
    [HttpGet]
    [Route("Rename")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Rename(long id, string name)
    {
        // Ids of zero or below and empty names give 400; a whitespace-only name passes.
        if (id <= 0)
        {
            return BadRequest("Id can not be less than 0");
        }

        if (string.IsNullOrEmpty(name))
        {
            return BadRequest("Name can not be empty " + name);
        }

        // Returns whatever the rename service call gives back.
        var rez = _documentService.RenameDocument(id, name, CurrentUser);

        return Ok(rez);
    }

    /// <summary>
    /// Копирование файла
    /// </summary>
    /// <param name="id">Id файла</param>
    /// <param name="directoryId">Id папки куда копировать</param>
    /// <param name="name">Имя файла</param>
    /// <param name="fileId"></param>
    /// <returns>The <see cref="DocumentDataModel"/></returns>
    [HttpGet]
    [Route("Copy")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult Copy(long id, long? directoryId = null, string name = null, long? fileId = null)
    {
        // Ids of zero or below give 400. A null directory, name or file id is passed on as null
        // for the service to handle.
        if (id <= 0)
        {
            return BadRequest("Id can not be 0");
        }

        var request = new DocumentCopyRequest
        {
            DirectoryId = directoryId,
            Ids = [id],
            FileId = fileId,
            Name = name,
            User = CurrentUser,
            ApiContext = GetApiContext()
        };

        // The service returns a list; only its first element is answered, and it is null when the
        // list is empty.
        var result = _localDocumentService.Copy(request);
        return Ok(result.FirstOrDefault());
    }

    /// <summary>
    /// Загрузка файла по ссылке
    /// </summary>
    /// <param name="url">url для скачивания</param>
    /// <param name="id">id документа куда сохранять</param>
    /// <param name="directoryId">Id папки куда копировать</param>
    /// <param name="name">Имя файла</param>
    /// <param name="fileId">Имя файла</param>
    /// <returns>The <see cref="DocumentDataModel"/></returns>
    [HttpGet]
    [Route("SaveAsUrl")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult SaveAsUrl(string url, long id, long? directoryId = null, string name = null, long? fileId = null)
    {
        // An empty or missing url gives 400 before any rights check.
        if (string.IsNullOrEmpty(url))
        {
            return BadRequest("Url can not be " + url);
        }

       // Read right on the document is required; without it the answer is NotAcceptable.
       if (!_documentService.HasRightsToDocuments(CurrentUser, AccessType.Read, [id]).Contains(id))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
        }
        
        // The service fetches the bytes from the url, and a memory stream is wrapped around them
        // for saving.
        var bytes = _localDocumentService.GetBytes(url);
        var ms = new MemoryStream(bytes);
        ms.Position = 0;
        
        // The document supplies the directory, description, MIME type and owner of the new file;
        // an unknown id gives 404.
        var document = _documentService.GetDocuments([id]).FirstOrDefault();
        if (document == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Document not  found {id}");
        }

        // The given name wins over the document's own name. The service may return a different
        // name for the target directory.
        var docName = name ?? document.Name;
        var validName = _localDocumentService.ValidateFileNameEarly(CurrentUser, document.DirectoryId, docName);
        
        // Saves a new file entity next to the document; the owner falls back to the current user
        // when the document has none, and the size is the length of the fetched byte array.
        var result = _localDocumentService.SaveFileEntityExt(
            ms,
            new FileEntity
            {
                Description = document.Description,
                DirectoryId = document.DirectoryId,
                MimeType = document.MimeType,
                OwnerId = document.OwnerId ?? CurrentUser.Id,
                Size = bytes.Length,
                Name = validName
            },
            CurrentUser);

        return Ok(result);
    }

    /// <summary>
    /// Копировать файлы
    /// </summary>
    /// <param name="request">Модель запроса /param>
    /// <returns></returns>
    [HttpPost]
    [Route("Copy")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
    public IActionResult Copy([FromBody] Controllers.Entities.DocumentCopyRequestModel request)
    {
        // A missing body or an empty id list gives 400.
        if (request == null)
        {
            return BadRequest("Request can not be empty");
        }

        if (!request.Ids.FastAny())
        {
            return BadRequest("Ids can not be empty");
        }

        // Unlike the GET overload, the whole list is copied and the full result is returned.
        var copyRequest = new DocumentCopyRequest
        {
            User = CurrentUser,
            DirectoryId = request.ToDirectoryId,
            Ids = request.Ids,
            FileId = request.FileId,
            Name = request.Name,
            ApiContext = GetApiContext()
        };

        var result = _localDocumentService.Copy(copyRequest);
        return Ok(result);
    }

    /// <summary>
    /// Добавить в избраоноое
    /// </summary>
    /// <param name="id">id документа</param>
    /// <param name="status">Признак избранного</param>
    /// <returns></returns>
    [HttpGet]
    [Route("Favorite")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult Favorite(long id, int status)
    {
       // The status value is passed through unchanged; its meaning is up to the service.
       var result = _localDocumentService.Favorite(id, status, CurrentIdentity.User);

        return Ok(result);
    }

    /// <summary>
    /// Создание внешней ссылки
    /// </summary>
    /// <param name="id">Id записи</param>
    /// <param name="type">Тип документа</param>
    /// <param name="lifeTime">Время жизни ссылки</param>
    /// <param name="accessType">Типы прав</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GenerateLink")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.Document, LinkLifeTimeType lifeTime = LinkLifeTimeType.Default, AccessType accessType = AccessType.Read)
    {
        // The link is built without a user id or expiration date; CreateLink receives the user and
        // no parent link.
        var link = new LinkItem
        {
            EntityId = id,
            LifeTime = lifeTime,
            AccessType = accessType,
            EntityType = type
        };
        // The type argument defaults to Document but can be set by the caller, while the
        // permission attribute still resolves the id as a document id.
        var result = _linkService.CreateLink(link, CurrentUser, null, GetApiContext());

        return Ok(result);
    }

    /// <summary>
    /// Создание связки и сохранение. Получить сторонние документы
    /// </summary>
    /// <param name="id">Id записи</param>
    /// <returns></returns>
    [HttpGet]
    [Route("GenerateLabel")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult GenerateLabel(long id)
    {
        // Only zero is rejected; the listing cache is cleared after the label is saved.
        if (id == 0)
        {
            return BadRequest("DocumentId is empty");
        }

        var result = _documentService.SaveDocumentLabel(id, CurrentUser);
        ClearCache();
        return Ok(result);
    }

    /// <summary>
    /// Разархивировать документ
    /// </summary>
    /// <param name="id"></param>
    /// <param name="destDirId"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("Unarchive")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult Unarchive(long id, long destDirId)
    {
        // Returns the id that the service gives back, under the name dirId.
        var result = _documentService.UnarchiveDocument(id, CurrentUser, destDirId);

        return Ok(new { dirId = result });
    }

    /// <summary>
    /// Метод пинг для использования в защищенном браузере
    /// </summary>
    /// <param name="id">Id докуммента</param>
    /// <param name="download">Вариант согласно которому отдавать бинарный поток - как аттачмент или нет</param>
    /// <param name="offline">Признак, согласно которому нужно получить офлайн-документ</param>
    /// <param name="fileId">FileId</param>
    /// <param name="uid">Id ссылки идентифицирующий пользователя</param>
    /// <returns></returns>
    [HttpHead]
    [AllowAnonymous]
    [Route("Download")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    public IActionResult HeadDownload(long id, bool download = true, bool offline = false, long? fileId = null, string uid = null)
    {
        // Resolves the shared link only when a uid is present; any exception from that call aborts
        // the request before the check, and the resolved scope is not used here.
        EnsurePublicLinkOwnerPermission(uid);

        // Returns the result of the download check, not the file content.
        var result = _localDocumentService.CheckDownload(id, CurrentUser, fileId, uid);

        return Ok(result);
    }

    /// <summary>
    /// Выгрузить файл
    /// </summary>
    /// <param name="id">Id файла</param>
    /// <param name="download">Вариант согласно которому отдавать бинарный поток - как аттачмент или нет</param>
    /// <param name="offline">Признак, согласно которому нужно получить офлайн-документ</param>
    /// <param name="fileId"></param>
    /// <param name="uid"></param>
    /// <param name="preview">Признак отдачи превью-документа</param>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    [Route("Download")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    public IActionResult Download(long id, bool download = true, bool offline = false, long? fileId = null, string uid = null, bool preview = false)
    {
        // Checks the shared link the same way as HeadDownload before anything is streamed.
        EnsurePublicLinkOwnerPermission(uid);

        var ctx = GetApiContext();
        // The offline branch returns at once, so AddSecurePolicy is not applied to its response.
        if (offline)
        {
            var offlineRes = _localDocumentService.DownloadOffline(id, CurrentUser, true, download, uid, ctx);
            return offlineRes;
        }

        // The cancellation token is the request's abort token, so streaming stops when the client
        // disconnects.
        var request = new DocumentDownloadRequest
        {
            Id = id,
            User = CurrentUser,
            CancellationToken = Request.HttpContext.RequestAborted,
            EnableRangeProcessing = true,
            Download = download,
            FileId = fileId,
            Uid = uid,
            Context = ctx,
            Preview = preview
        };

        // Range processing is turned off whenever the user agent contains "Firefox"; a missing
        // user agent leaves it on.
        if (ctx.UserAgent?.Contains("Firefox") ?? false)
        {
            request.EnableRangeProcessing = false;
        }

        var res = _localDocumentService.Download(request);

        // Runs after the service has built the result and before it is returned.
        AddSecurePolicy();

        return res;
    }

    /// <summary>
    /// Получает предпросмотр файлов трехмерного отображения или графических файлов.
    /// </summary>
    /// <param name="request">Параметры предпросмотра, который требуется получить.</param>
    /// <returns>Данные предварительного просмотра и признак его отсутствия.</returns>
    [HttpPost]
    [Route("FilePreviews")]
    public async Task<IActionResult> GetFilePreviews([FromBody] DocumentsPreviewRequest request)
    {
        // Awaits the service with ConfigureAwait(false), so the rest of the method does not need
        // the original context.
        var result = await _localDocumentService.GetFilePreviews(request, CurrentUser).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// Сделать документ нередактируемым.
    /// </summary>
    /// <param name="id">Id.</param>
    /// <param name="type">Тип.</param>
    /// <returns>The <see cref="IActionResult"/>.</returns>
    [HttpGet]
    [Route("ChangeType")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult ChangeType(long id, DocumentType type)
    {
        // Passes the new type and the user to the service and returns the document it gives back.
        var document = _documentService.ChangeType(id, type, CurrentUser);
        
        return Ok(document);
    }

    /// <summary>
    /// Exchange file version
    /// </summary>
    /// <param name="id">Document ID</param>
    /// <param name="fileId">File version ID</param>
    /// <returns>IActionResult</returns>
    [HttpGet]
    [Route("ChangeVersion")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
    public IActionResult ChangeVersion(long id, long fileId)
    {
        // Makes the given file the document's version through the service and returns the updated
        // document.
        var document = _documentService.ChangeVersion(id, fileId, CurrentUser);
        
        return Ok(document);
    }

    /// <summary>
    /// Конвертировать файл
    /// </summary>
    /// <param name="id">Id файла</param>
    /// <param name="type">тип в который конвертировать</param>
    /// <param name="uid">Id ссылки</param>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    [Route("Convert")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    public IActionResult Convert(long id, string type = "pdf", string uid = null)
    {
        // Anonymous calls depend on the uid; with a uid the shared link is resolved first, so a
        // link that cannot be resolved stops the conversion.
        EnsurePublicLinkOwnerPermission(uid);
      
        // Conversion runs as a task; the client gets only its id, by default for "pdf".
        var taskId = _localDocumentService.Convert(id, type, CurrentUser, uid);
        return Ok(new Controllers.Entities.TaskIdResponse { TaskId = taskId });
    }

    private void EnsurePublicLinkOwnerPermission(string uid)
    {
        // Without a uid there is nothing to check; the permission attribute on the action governs
        // access.
        if (string.IsNullOrWhiteSpace(uid))
        {
            return;
        }

        // The call is made only for its effects and possible exception; the resolved scope is
        // thrown away.
        _sharedLinkAccessService.ResolveAccessScope(uid);
    }
    
    /// <summary>
    /// Получить список форматов конвертации.
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [AllowAnonymous]
    [Route("GetConversionFormats")]
    public IActionResult GetConversionFormats()
    {
        // Open to anonymous callers; returns the format list from the conversion service.
        var result = _convertFileService.GetConversionFormats();
        return Ok(result);
    }

    /// <summary>
    /// Возвращает размер загруженного частичного файла.
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("GetPartialSize")]
    [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
    [DisableRequestSizeLimit]
    [RequestSizeLimit(long.MaxValue)]
    [AllowAnonymous]
    public IActionResult GetPartialSize([FromQuery] string fileSession, [FromQuery] string uid = null)
    {
        var currentUser = CurrentUser;
        
        // Falls back to the raw query value when model binding left uid blank.
        if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
        {
            uid = Request.Query[UidName].ToString();
        }
        
        // An anonymous caller needs a uid; otherwise the answer is NotAcceptable.
        if (currentUser == null && string.IsNullOrWhiteSpace(uid))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }
                
        // Parses the request as multipart and ignores the result; only its effect on the request
        // and ModelState remains.
        MultipartRequestHelper.Multipart(Request, ModelState);
        
        // Chunk storage is keyed by device and session, so the same session name on another device
        // gives another size.
        var deviceUid = GetOrAddDevice();
        
        var getResult = _documentPartialUploadService.GetSize(deviceUid, fileSession);
        
        // Returns the session name with the number of bytes stored so far, which a client can use
        // to resume.
        return Ok(new { filesession = fileSession, size = getResult});
    }

    /// <summary>
    /// Upload partial. Оазгрузка фацлоа по кускам
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    [Route("UploadPartial")]
    [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
    [DisableRequestSizeLimit]
    [RequestSizeLimit(long.MaxValue)]
    [AllowAnonymous]
    public IActionResult UploadPartial([FromForm] IFormFile data, [FromForm] string uid = null)
    {
        // The uid is looked up in order: form field, then the DirectoryUid header, then the query
        // string. The first non-blank value wins.
        var currentUser = CurrentUser;

        if (string.IsNullOrWhiteSpace(uid))
        {
            uid = Request.Headers["DirectoryUid"].ToString();
        }

        if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
        {
            uid = Request.Query[UidName].ToString();
        }

        // An anonymous upload needs a uid; the size and session headers are required for every
        // chunk.
        if (currentUser == null && string.IsNullOrWhiteSpace(uid))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "User or uid is null");
        }

        if (!Request.Headers.ContainsKey(FileSizeName))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Header FileSize can not be null");
        }

        if (!Request.Headers.ContainsKey("FileSession"))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Header FileSession can not be null");
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start UploadPartial");
        }

        // long.Parse throws on a non-numeric FileSize header, so a bad value fails the request
        // with a format error, not a 400 ApiException.
        var size = long.Parse(Request.Headers[FileSizeName]);
        var session = Request.Headers["FileSession"].ToString();
        var mimeType = Request.Headers["MimeType"].ToString();

        // Set only by the completion delegate below; it stays null for chunks that do not finish
        // the file.
        List<DocumentDataModel> result = null;

        // The lambda runs for the file section of the multipart body, with the section stream and
        // a file model to fill in.
        var multipartResult = MultipartRequestHelper.MultipartSecond(
            Request,
            ModelState,
            (stream, file) =>
            {
                // The file name comes from the Name header; it is URL-decoded only when it
                // contains '%', so "a%20b.txt" becomes "a b.txt" and a name with no '%' is kept as
                // sent.
                var name = Request.Headers["Name"].ToString();
                if (!string.IsNullOrEmpty(name) && name.Contains("%"))
                {
                    name = System.Net.WebUtility.UrlDecode(name);
                }

                // Works out the device on every chunk; it keys the chunk storage together with the
                // session.
                var deviceUid = GetOrAddDevice();
                var streamLen = stream.Length;

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Start UploadPartial session:{Session};size:{TempStreamLength};totalsize:{Size};{Name}"
                        , session
                        , streamLen
                        , size
                        , name);
                }

                // Header metadata is parsed for each chunk, and the decoded name replaces any name
                // found there.
                var info = DocumentUploadHelpers.ParseHeader(Request);
                info.Name = name;

                if (!string.IsNullOrWhiteSpace(uid)) // Важно вычитывать тело запроса до того как выбросим исключение по валидации
                {
                    //проверяем передачу по внешней ссылке
                    info.AccessByLink = (currentUser == null) ? _linkService.GetLink(uid, null) : _linkService.GetLink(uid, currentUser, true);
                    // An unknown or expired link stops the upload with NotAcceptable; anonymous
                    // callers look the link up without a user.
                    if (IsExpired(info.AccessByLink))
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not upload file {uid}");
                    }

                    // Uploads through a shared link are tied to a device record.
                    info.Device = _deviceManager.GetOrAddDevice(deviceUid);
                }

                // Early validation runs only on the first chunk of a session, against the declared
                // total size, so a forbidden upload is refused before any bytes are stored.
                if (!_documentPartialUploadService.IsExists(deviceUid, session))
                {
                    _localDocumentService.ValidateUpload(currentUser, info, size);
                }

                // Appends this chunk to the session's storage; the delegate gets the stream built
                // from the chunks when WriteBatch calls it.
                _documentPartialUploadService.WriteBatch(
                    deviceUid,
                    session,
                    stream,
                    size,
                    (fileStream) =>
                    {
                        // Validation runs again with the same user, info and declared size before
                        // the file is stored as a document.
                        _localDocumentService.ValidateUpload(currentUser, info, size);

                        file.Stream = fileStream;
                        file.File.Size = fileStream.Length;
                        // Header MIME type and name override the multipart values only when they
                        // are non-empty.
                        file.File.MimeType = string.IsNullOrEmpty(mimeType) ? file.File.MimeType : mimeType;
                        file.File.Name = string.IsNullOrEmpty(name) ? file.File.Name : name;

                        // Stores the document; this is the only place result is set, so
                        // intermediate chunks end with an empty 200.
                        result = _localDocumentService.Upload(file, currentUser, info, GetApiContext());

                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("End UploadPartial session:{Session};size:{Size};{Name}", session, size, name);
                        }
                    }
                );
            }
        );

        // A null multipart result means the body had no usable file section, and the answer is 400
        // with the session name.
        if (multipartResult == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Stream can not be null " + session);
        }

        if (result != null)
        {
            return Ok(result);
        }

        return Ok();
    }
    
    /// <summary>
    /// A missing link counts as expired, so the caller is refused.
    /// </summary>
    private static bool IsExpired(LinkItem link)
    {
        if (link == null)
        {
            return true;
        }
        
        // An explicit expiration date in the past always wins over the lifetime type.
        if (link.ExpirationDate != null && link.ExpirationDate < DateTime.UtcNow)
        {
            return true;
        }
        
        // Fixed lifetimes are counted from the link timestamp. An Hour1 link stamped 10:00 UTC is
        // expired at 11:01 UTC. Lifetime types not listed here never expire through this check.
        var isExpired = link.LifeTime switch
        {
            LinkLifeTimeType.Minutes5 => link.Timestamp.AddMinutes(5) < DateTime.UtcNow,
            LinkLifeTimeType.Hour1 => link.Timestamp.AddHours(1) < DateTime.UtcNow,
            LinkLifeTimeType.Day1 => link.Timestamp.AddDays(1) < DateTime.UtcNow,
            LinkLifeTimeType.Day7 => link.Timestamp.AddDays(7) < DateTime.UtcNow,
            LinkLifeTimeType.Month1 => link.Timestamp.AddMonths(1) < DateTime.UtcNow,
            LinkLifeTimeType.Year1 => link.Timestamp.AddYears(1) < DateTime.UtcNow,
            _ => false
        };

        return isExpired;
    }

    /// <summary>
    /// Upload.
    /// </summary>
    /// <returns>The <see cref="IActionResult" />.</returns>
    [HttpPost]
    [Route("Upload")]
    [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
    [DisableRequestSizeLimit]
    [RequestSizeLimit(long.MaxValue)]
    [AllowAnonymous]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    public IActionResult Upload([FromForm] Controllers.Entities.FileUploadRequest request, [FromForm] string uid = null)
    { 
       
        // A missing form model gives 400 before the headers are parsed.
        if (request == null)
        {
            return BadRequest("Request is null");
        }

        // Header metadata comes first; directory type and document id from the form override it
        // when present.
        var info = DocumentUploadHelpers.ParseHeader(Request);
        
        if (request.DirectoryType != null)
        {
            info.DirectoryType = request.DirectoryType;
        }

        if (request.DocumentId != null)
        {
            info.DocumentId = request.DocumentId;
        }

        var currentUser = CurrentUser;
        
        // The uid is looked up in order: form field, then the DirectoryUid property of the form
        // model, then the query string.
        if (string.IsNullOrWhiteSpace(uid))
        {
            uid = request.DirectoryUid;
        }

        if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
        {
            uid = Request.Query[UidName];
        }
        
        if (!string.IsNullOrWhiteSpace(uid))
        {
            // With a uid, the link is looked up together with the user, and a device record is
            // tied to the upload through the configured domain.
            info.AccessByLink = _linkService.GetLink(uid, currentUser, true);
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            var deviceUid = AddDeviceUid(domain);
            info.Device = _deviceManager.GetOrAddDevice(deviceUid);
        }

        // An anonymous caller must have a valid link; a missing link gives NotAcceptable with the
        // uid in the message.
        if (currentUser == null && info.AccessByLink == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Can not upload file " + uid);
        }

        // With no bound file the raw multipart body is read; the stream is disposed in finally,
        // even when the upload throws.
        if (request.File == null)
        {
            var file = MultipartRequestHelper.Multipart(Request, ModelState);

            try
            {
                var result = _localDocumentService.Upload(file, currentUser, info, GetApiContext());
                return Ok(result);
            }
            finally
            {
                file?.Stream?.Dispose();
            }
        }

        // The form directory id replaces any directories found in the headers.
        if (request.DirectoryId != null)
        {
            info.Directories = [request.DirectoryId.Value];
        }

        // This overload is called without the API context, unlike the multipart path.
        var uploadResult = _localDocumentService.Upload(request.File, currentUser, info);

        return Ok(uploadResult);
    }

    /// <summary>
    /// Скачать файл по ссылке
    /// </summary>
    /// <param name="url">url файла</param>
    /// <param name="id">Id папки в которую сохранить (по этому принципу грузят другие системы)</param>
    /// <param name="linkUid">uid ссылки</param>
    /// <returns>The <see cref="IActionResult"/>.</returns>
    [HttpGet]
    [Route("Upload")]
    [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = int.MaxValue)]
    [DisableRequestSizeLimit]
    [RequestSizeLimit(int.MaxValue)]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult UploadByUrl(string url, long? id = null, [FromQuery(Name = "uid")]string linkUid = null)
    {
        // A document id wins. The URL is loaded into that document, and the permission attribute
        // has already checked it.
        var user = CurrentUser;

        if (id != null)
        {
            var documents = _localDocumentService.Upload(url, id.Value, user);
            return Ok(documents);
        }

        // Otherwise a uid must name a link with Edit access; the loaded link's access type is
        // checked again after the repository call.
        if (!string.IsNullOrEmpty(linkUid))
        {
            var link = _linkItemRepository.GetLink(linkUid, AccessType.Edit);
            if (link != null && link.AccessType == AccessType.Edit)
            {
                var documents = _localDocumentService.Upload(url, link.EntityId, user, link: link);
                return Ok(documents);
            }
        }

        // Any other case, including a link without Edit right, answers 404.
        return StatusCode(404);
    }

    /// <summary>
    /// Получить документ для использования другими сервисами
    /// </summary>
    /// <param name="id">Id документ. Если null, будет использован parentEntityId из ссылки</param>
    /// <param name="uid">Id ссылки. Где брать</param>
    /// <param name="fileId">Id версии файла</param>
    /// <param name="editorType">Тип открываемого редактора. Влияет на предоставление прав персональному ключу</param>
    /// <returns></returns>
    [AllowAnonymous]
    [HttpGet]
    [Route("EditRights")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
    public IActionResult EditRights(long? id = null, string uid = null, long? fileId = null, EditorType editorType = EditorType.Document)
    {
        // Two paths lead out: a document id with no uid opens by the user's own rights, and a uid
        // opens through a shared link.
        var user = CurrentUser;

        LinkItem link = null;
        LinkItem parentLink = null;
        SharedLinkAccessScope sharedLinkAccessScope = null;

        if (!string.IsNullOrWhiteSpace(uid))
        {
            // An unknown uid answers 404 at once; later checks use the normalized uid.
            sharedLinkAccessScope = _sharedLinkAccessService.ResolveAccessScope(uid);
            if (sharedLinkAccessScope == null)
            {
                return NotFound("uid not found");
            }

            uid = sharedLinkAccessScope.NormalizedUid;

            // The cookie written by ValidateAccess is read here. A scope that is not validated
            // answers 406 with pass=true, which tells the client to ask for the password and call
            // ValidateAccess.
            Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var previousUtmHash);
            // With an id the requested entity is that document; without one it is the entity the
            // link points at.
            var requestEntityType = id.HasValue ? EntityTypes.Document : sharedLinkAccessScope.Link.EntityType;
            var requestEntityId = id ?? sharedLinkAccessScope.Link.EntityId;
            var validationResult = _sharedLinkAccessService.ResolveValidatedScope(new SharedLinkAccessValidationRequest
            {
                AccessScope = sharedLinkAccessScope,
                CookieValue = previousUtmHash,
                EntityType = requestEntityType,
                EntityId = requestEntityId
            });

            if (!validationResult.IsValidated)
            {
                return StatusCode(406, new { pass = true });
            }

            // From here the validated scope and its link replace the unvalidated ones.
            var validatedScope = validationResult.ValidatedScope;
            sharedLinkAccessScope = validatedScope;
            parentLink = validatedScope.Link;

            // Refuses entities outside the shared link's scope, for example a document that is not
            // under a shared directory.
            if (!_sharedLinkAccessService.IsEntityInsideScope(validatedScope, requestEntityType, requestEntityId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Entity {requestEntityId} is outside shared link scope {validatedScope.Link.Id}");
            }
        }

        if (id != null)
        {
            // Without a uid an anonymous caller cannot open by id; the answer is Unauthorized.
            if (user == null && string.IsNullOrEmpty(uid))
            {
                throw new ApiException(ApiStatusCode.Unauthorized, $"Can not access to document without auth token {id}");
            }

            if (!string.IsNullOrEmpty(uid))
            {
                // The scope is checked again for the document id itself.
                if (!_sharedLinkAccessService.IsEntityInsideScope(sharedLinkAccessScope, EntityTypes.Document, id.Value))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Document {id.Value} is outside shared link scope {parentLink.Id}");
                }

                // Links with EditLesser right cannot open the editor.
                if (parentLink.AccessType == AccessType.EditLesser)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not edit document with rights {AccessType.EditLesser};LinkId={parentLink.Id}");
                }

                // A directory link cannot be edited directly, so a document link is derived from
                // it. It takes over the access type, owner and password, and the expiration date,
                // or one day from now when there is none. The uid then switches to the new link.
                if (parentLink.EntityType == EntityTypes.Directory)
                {
                    var nLink = new LinkItem
                    {
                        EntityId = id.Value,
                        LifeTime = LinkLifeTimeType.EntityWeek,
                        AccessType = parentLink.AccessType,
                        EntityType = EntityTypes.Document,
                        UserId = parentLink.UserId,
                        ExpirationDate = parentLink.ExpirationDate ?? DateTime.UtcNow.AddDays(1),
                        Password = parentLink.Password
                    };
                    link = nLink;

                    //создаем анонимную ссылку для желающих
                    uid = _linkService.CreateLink(
                            nLink,
                            user,
                            parentLink,
                            GetApiContext())
                        .Uid;
                }
            }
            else
            {
                // A signed-in user with no uid opens through GetEditRightsById with their own
                // maximum rights.
                return GetEditRightsById(id.Value, user, editorType, fileId);
            }
        }

        if (!string.IsNullOrEmpty(uid))
        {
            // parentLink is normally set already by the validation step; this assignment only
            // covers a missing one.
            parentLink ??= sharedLinkAccessScope?.Link;

            if (parentLink != null)
            {
                if (parentLink.AccessType == AccessType.EditLesser)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not edit document with rights {AccessType.EditLesser};LinkId={parentLink.Id}");
                }

                // Only links of Anonymous lifetime go on; any other link falls through to 404 "uid
                // not found".
                if (parentLink.LifeTime == LinkLifeTimeType.Anonymous)
                {
                    // Reloads the link by the current uid, which after a derived link is the new
                    // document link.
                    var links = _linkService.GetLink(uid);
                    // Directory links are refused here; the caller must pass an id or use a
                    // document link.
                    if (links.EntityType == EntityTypes.Directory)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, $"Can not edit directory {links.EntityId} Please set Id or user external link to document");
                    }

                    var document = _documentService.GetDocuments([links.EntityId]).FirstOrDefault();
                    if (document == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
                    }

                    // When a derived link was made, its access type replaces the reloaded link's.
                    if (link != null)
                    {
                        links.AccessType = link.AccessType;
                    }

                    // Pins the session to the document's current file, so the editor always opens
                    // the latest version.
                    links.Version = document.FileId;

                    // For an Anonymous-lifetime link the uid becomes its key, and a week-long
                    // document link is created with this link as parent; the return value is
                    // discarded.
                    if (links.LifeTime == LinkLifeTimeType.Anonymous)
                    {
                        links.Uid = links.GetKey();

                        _linkService.CreateLink(new LinkItem
                        {
                            EntityId = links.EntityId,
                            LifeTime = LinkLifeTimeType.EntityWeek,
                            AccessType = links.AccessType,
                            EntityType = EntityTypes.Document
                        }, user, links, GetApiContext());
                    }

                    // The user id is set so saves are recorded as that user; anonymous sessions
                    // are marked instead.
                    if (user != null)
                    {
                        links.UserId = user.Id; //set user id to save by user
                    }
                    else
                    {
                        links.IsAnonymous = true;
                    }

                    var linkModel = _linkService.GetMapLink(links);

                    var getPayloadRequest = new GetPayloadRequest
                    {
                        Id = id,
                        Link = links,
                        User = user,
                        DataModel = linkModel,
                        EditorType = editorType
                    };

                    var response = _linkService.GetEditResponse(getPayloadRequest);

                    // The scope is checked once more after the response is built and before the
                    // action is recorded.
                    if (!_sharedLinkAccessService.IsEntityInsideScope(sharedLinkAccessScope, EntityTypes.Document, links.EntityId))
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, $"Document {links.EntityId} is outside shared link scope {sharedLinkAccessScope.Link.Id}");
                    }

                    //сохраняем
                    _actionService.Save([
                        new UserActionData
                        {
                            // Anonymous opens are recorded with user id -1; the entity is the
                            // parent link's entity.
                            UserId = user?.Id ?? -1,
                            Type = UserActionType.DocumentOpenExLink,
                            Date = DateTime.UtcNow,
                            EntityId = parentLink.EntityId,
                            CustomerId = user?.CustomerId,
                            Obj = new DocumentOpenUserActionJson
                            {
                                Request = getPayloadRequest,
                                Response = response,
                                Document = getPayloadRequest.Document,
                                Link = links,
                                Context = GetApiContext()
                            },
                            Description = $"Документ открыт по внешней ссылке LinkId={sharedLinkAccessScope.Link.Id}"
                        }
                    ]);

                    return Ok(response);
                }
            }

            return NotFound("uid not found");
        }

        return BadRequest("Id or Uid can not be empty");
    }

    /// <summary>
    /// Проверяет, что действующий Cookie со статусом ожидания пароля прошла повторную проверку пароля.
    /// </summary>
    /// <param name="request">Запрос с uid публичной ссылки и введённым пользователем паролем.</param>
    /// <returns>HTTP статус 200, если пароль совпадает с паролем публичной ссылки.</returns>
    [AllowAnonymous]
    [HttpPost]
    [Route("ValidateAccess")]
    public IActionResult ValidateAccess([FromBody] Controllers.Entities.ValidateLinkRequest request)
    {
        // The body, uid and password must all be present, or ArgumentNullException is thrown.
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(request.Uid);
        ArgumentNullException.ThrowIfNull(request.Password);

        // An unknown uid answers 404, and a wrong password answers NotAcceptable with the link id.
        var sharedLinkAccessScope = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
        if (sharedLinkAccessScope == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Link not found");
        }

        if (!_sharedLinkAccessService.ValidatePassword(sharedLinkAccessScope, request.Password))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"incorrect password by LinkId={sharedLinkAccessScope.Link.Id}");
        }

        Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var previousUtmHash);
        // The new cookie value is derived from the scope and the previous cookie, which may be
        // missing.
        var validatedCookieValue = _sharedLinkAccessService.CreateValidatedCookieValue(sharedLinkAccessScope, previousUtmHash);
        // The cookie is HTTP-only, secure, Lax, valid for the whole site and set on the configured
        // domain.
        var cookieOptions = new CookieOptions
        {
            Domain = GetDomain(),
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Lax,
            Path = "/"
        };

        // The old cookie is expired with the same options before the new value is appended, so
        // both Set-Cookie headers go out in that order.
        Response.Cookies.Delete(TokenResponseExtension.UtmHash, cookieOptions);
        Response.Cookies.Append(TokenResponseExtension.UtmHash, validatedCookieValue, cookieOptions);

        return Ok();
    }

    private string GetDomain()
    {
        // Takes the per-host domain setting when one exists, otherwise the default domain setting,
        // and otherwise the built-in default.
        string host = Request.Headers.Host;
        var domain = _messageSettingsService.GetByHost(TokenResponseExtension.KeyDomain, host) ?? _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
        return domain;
    }

    private IActionResult GetEditRightsById(long id, User currentUser, EditorType editorType, long? fileId = null)
    {
        // Reached only with a signed-in user, because EditRights refuses anonymous callers without
        // a uid earlier.
        var maxType = _documentService.GetMaxRightsDocuments(currentUser, id, EntityTypes.Document);

        // No rights at all, or None, answers NotAcceptable.
        if (maxType == null || maxType == AccessType.None)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {currentUser.Id} does not have access to doc {id}");
        }

        // The session link lasts an hour and carries the user's maximum rights.
        var linkItem = new LinkItem
        {
            EntityId = id,
            LifeTime = LinkLifeTimeType.EntityHour,
            AccessType = maxType.Value,
            EntityType = EntityTypes.Document
        };
        // Opening a specific file version pins the link to that file and lowers access to Read, so
        // old versions cannot be edited.
        if (fileId != null)
        {
            linkItem.Version = fileId.Value;
            linkItem.AccessType = AccessType.Read;
        }
        
        // The stored link's model becomes the data of the editor payload.
        var linkModel = _linkService.CreateLink(
            linkItem,
            currentUser,
            null,
            GetApiContext());

        var getPayloadRequest = new GetPayloadRequest
        {
            Id = id,
            Link = linkItem,
            User = currentUser,
            DataModel = linkModel,
            EditorType = editorType
        };

        var response = _linkService.GetEditResponse(getPayloadRequest);
        // The open is recorded as an internal-link open before the response is sent.
        LogGetEditRights(id, currentUser, linkItem, getPayloadRequest, response);

        return Ok(response);
    }

    private void LogGetEditRights(long id, User currentUser, LinkItem linkItem, GetPayloadRequest getPayloadRequest,
        EditDocumentResponse editDocumentResponse)
    {
        _actionService.Save(
            [
                new UserActionData()
                {
                    // The user id falls back to the link's user and then to -1; the customer id is
                    // read from CurrentUser, not from the parameter.
                    UserId = (currentUser?.Id ?? linkItem?.UserId) ?? -1,
                    Type = UserActionType.DocumentOpenInternalLink,
                    Date = DateTime.UtcNow,
                    EntityId = id,
                    CustomerId = CurrentUser?.CustomerId,
                    Obj = new DocumentOpenUserActionJson
                    {
                        Request = getPayloadRequest,
                        Response = editDocumentResponse,
                        Document = getPayloadRequest.Document,
                        Link = linkItem,
                        Context = GetApiContext()
                    },
                    Description = $"Документ открыт по внутренней ссылке {id}"
                }
            ]);
    }

    /// <summary>
    /// Получить файл по ссылке для редактора.
    /// Можно использовать для конвертирования. Вернуть документ и потом добавить в базу
    /// </summary>
    /// <param name="request">url документа</param>
    /// <returns>The <see cref="IActionResult"/>.</returns>
    [HttpPost]
    [Route("reference")]
    public IActionResult Reference([FromBody] Controllers.Entities.FileReferenceRequest request)
    {
        // A null body or link fails here with a null reference.
        var sourceUrl = request.Link;

        // The whole URL is lowercased before parsing, so the uid and id values read below are
        // lowercase too.
        var uri = new Uri(sourceUrl.ToLowerInvariantLocal());
        var query = HttpUtility.ParseQueryString(uri.Query);
        var uid = query[UidName];
        var idd = query["id"];

        var currentUser = CurrentUser;
        // An id in the URL wins over a uid; long.Parse throws on a non-numeric id.
        if (idd != null)
        {
            var id = long.Parse(idd);
            // Edit right is required, or AccessDeniedException is thrown.
            if (!_documentService.HasRightsToDocuments(currentUser, AccessType.Edit, [id]).FastAny())
            {
                throw new AccessDeniedException($"user {currentUser.Id} does not have access right to document");
            }

            var docInfos = _documentService.GetDocuments([id]);
            var docInfo = docInfos.FirstOrDefault();
            if (docInfo == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
            }

            // A new edit link with the default lifetime is stored for every reference request.
            var link = new LinkItem
            {
                EntityId = id,
                LifeTime = LinkLifeTimeType.Default,
                AccessType = AccessType.Edit,
                EntityType = EntityTypes.Document
            };
            
            var linkModel = _linkService.CreateLink(
                link,
                currentUser,
                null,
                GetApiContext());

            // The file type is the lowercased extension without its dot, so "Report.DOCX" gives
            // "docx"; url and directUrl share the source URL, and the link URL gets
            // "&lastVersion=true" added.
            var result = new Dictionary<string, object>
            {
                {
                    "fileType", (System.IO.Path.GetExtension(docInfo.Name)?.ToLowerInvariantLocal() ?? "").Trim('.')
                },
                {
                    "key", linkModel.Uid
                },
                {
                    "url", linkModel.SourceUrl
                },
                {
                    "directUrl", linkModel.SourceUrl
                },
                {
                    "referenceData", new Dictionary<string, string>
                    {
                        {"instanceId", linkModel.DocServerUrl}
                    }
                },
                {
                    "path", docInfo.Name
                },
                {
                    "link", linkModel.InternalUrl + "&lastVersion=true"
                }
            };
            
            return Ok(result);
        }

        if (!string.IsNullOrEmpty(uid))
        {
            // Only a link with Edit access is looked up; its entity must be a document that
            // exists.
            var link = _linkService.GetLink(uid, AccessType.Edit);
            if (link != null)
            {
                var docInfos = _documentService.GetDocuments([link.EntityId]);
                var docInfo = docInfos.FirstOrDefault();
                if (docInfo == null || link.EntityType != EntityTypes.Document)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {link.EntityId}");
                }

                // The found link is passed to CreateLink again, not a new one.
                var linkModel = _linkService.CreateLink(
                    link,
                    currentUser,
                    null,
                    GetApiContext());

                var result = new Dictionary<string, object>
                {
                    {
                        "fileType", (System.IO.Path.GetExtension(docInfo.Name)?.ToLowerInvariantLocal() ?? "")
                            .Trim('.')
                    },
                    {
                        "key", linkModel.Uid
                    },
                    {
                        "url", linkModel.SourceUrl
                    },
                    {
                        "directUrl", linkModel.SourceUrl
                    },
                    {
                        "referenceData", new Dictionary<string, string>
                        {
                            {"instanceId", linkModel.DocServerUrl}
                        }
                    },
                    {
                        "path", docInfo.Name
                    },
                    {
                        "link", linkModel.InternalUrl + "&lastVersion=true"
                    }
                };

                return Ok(result);
            }
        }

        // When neither an id nor a usable link is present, the answer is an empty object with 200.
        return Ok(new { });
    }

    /// <summary>
    /// Вызывается, когда документ закрыли или он изменился
    /// </summary>
    /// <param name="request">Обновленный документ</param>
    [AllowAnonymous]
    [HttpPost]
    [Route("UploadCallback")]
    public IActionResult UploadCallback([FromBody] Controllers.Entities.FileUploadCallbackRequest request)
    {
        var currentUser = CurrentUser;
        // Collects authors that were found, and sets flags for authors that are anonymous or
        // unknown; EnsureUploadCallbackWriteAccess decides from these.
        var callbackUsers = new List<User>();
        var hasAnonymousAuthor = false;
        var hasUnknownAuthor = false;
        var anonymousLinkIds = new HashSet<long>();

        try
        {
            switch (request.Status)
            {
                // Status 2 stores a final version and status 6 stores a draft; both go through the
                // same author checks.
                case 2 or 6: //только при закрытии документа
                    var changes = request.History?.Changes;
                    if (changes != null)
                    {
                        // Each change is attributed separately, so one unresolved author blocks
                        // the whole save later.
                        foreach (var ch in changes)
                        {
                            var userId = ch?.User?.Id;
                            // A numeric id is looked up as a user; if no user has that id, the
                            // author counts as unknown.
                            if (long.TryParse(userId, out var changeUserId))
                            {
                                currentUser = _userRepository.Get(changeUserId);
                                if (currentUser != null)
                                {
                                    callbackUsers.Add(currentUser);
                                }
                                else
                                {
                                    hasUnknownAuthor = true;
                                }
                            }
                            else
                            {
                                // A non-numeric id is resolved through the link service. A date
                                // with a link id marks an anonymous author, a date without one
                                // marks an unknown author, and a zero date with a user id names a
                                // user.
                                var encryptAccessInfo = _linkService.GetEncryptAccessInfo(userId);
                                if (encryptAccessInfo?.Date > 0)
                                {
                                    if (encryptAccessInfo.LinkId > 0)
                                    {
                                        hasAnonymousAuthor = true;
                                        anonymousLinkIds.Add(encryptAccessInfo.LinkId);
                                    }
                                    else
                                    {
                                        hasUnknownAuthor = true;
                                    }
                                }
                                else if (encryptAccessInfo?.UserId > 0 && encryptAccessInfo.Date == 0)
                                {
                                    var user = _userRepository.Get(encryptAccessInfo.UserId);
                                    if (user != null)
                                    {
                                        callbackUsers.Add(user);
                                    }
                                    else
                                    {
                                        hasUnknownAuthor = true;
                                    }
                                }
                                else
                                {
                                    hasUnknownAuthor = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without history changes no author can be proven, so the save is refused
                        // later.
                        hasUnknownAuthor = true;
                    }

                    // Removes duplicate users by id and keeps the first occurrence.
                    callbackUsers = callbackUsers
                        .Where(x => x != null)
                        .GroupBy(x => x.Id)
                        .Select(x => x.First())
                        .ToList();

                    // The first author becomes the acting user, or null when every author was
                    // anonymous.
                    currentUser = callbackUsers.FirstOrDefault();

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation(
                            "Получен Document Server callback. Status={Status}; CallbackKey={CallbackKey}; UserIds={UserIds}",
                            request.Status,
                            request.Key,
                            string.Join(",", callbackUsers.Select(x => x.Id)));
                    }
                    
                    string sessionId = request.Key;
                    // Without a key or file URL nothing is stored, and the callback still answers
                    // error 0.
                    if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(request.Url))
                    {
                        // A key that matches no link throws, and the generic catch turns that into
                        // error 1.
                        var link = _linkService.GetLink(sessionId, currentUser);
                        if (link != null)
                        {
                            // Throws AccessDeniedException when any author lacks write access;
                            // otherwise returns the anonymous write link, or null for signed-in
                            // authors.
                            var writeAccessLink = EnsureUploadCallbackWriteAccess(
                                link,
                                callbackUsers,
                                hasAnonymousAuthor,
                                hasUnknownAuthor,
                                anonymousLinkIds,
                                sessionId);

                            // The file is fetched from the callback URL; status 6 stores a draft.
                            // The link's version is passed so the service knows which file the
                            // edit started from.
                            var result = _localDocumentService
                                .Upload(
                                    request.Url,
                                    link.EntityId,
                                    currentUser,
                                    link: writeAccessLink,
                                    draft: request.Status != 2,
                                    skipSafeUrl: true,
                                    linkVersion: link.Version)
                                .FirstOrDefault();

                            // The change package is saved only for final saves that produced a
                            // file; a failure is logged as a warning and does not fail the
                            // callback.
                            if (request.Status == 2 && result != null && !string.IsNullOrWhiteSpace(request.ChangesUrl))
                            {
                                try
                                {
                                    _localDocumentService.SaveVersionChanges(request.ChangesUrl, link.EntityId, result.FileId, currentUser);
                                }
                                catch (Exception changesEx)
                                {
                                    _logger.LogWarning(
                                        changesEx,
                                        "Пакет изменений Document Server не сохранён. DocumentId={DocumentId}; FileId={FileId}; CallbackKey={CallbackKey}",
                                        link.EntityId,
                                        result.FileId,
                                        request.Key);
                                }
                            }

                            // User actions are recorded only after the file has been stored.
                            SaveUploadUserActions(request, callbackUsers, link, result);
                        }
                        else
                        {
                            throw new InvalidOperationException("Document Server callback не сохранён: ссылка не найдена. CallbackKey=" + sessionId);
                        }
                    }

                    break;
                    
                case 4: //Документ закрыт без изменений.
                    break;

                default:
                    break;
            }
            
            return Ok(new { error = 0 });
        }
        catch (ApiException ex) when ((int)ex.Code == 422)
        {
            _logger.LogError(ex, "Document Server callback не сохранён. CallbackKey={CallbackKey}; ErrorCode={ErrorCode}", request?.Key, ex.ErrorCodes);
            return StatusCode(422, new { error = 1, errorCode = ex.ErrorCodes, message = ex.Message });
        }
        catch (AccessDeniedException accessDeniedEx)
        {
            // Denied writes and any other error answer 200 with error 1 and the message, not an
            // HTTP error status.
            _logger.LogWarning(accessDeniedEx, "Document Server callback отклонён из-за отсутствия актуального права на запись. CallbackKey={CallbackKey}", request?.Key);
            return Ok(new { error = 1, message = accessDeniedEx.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обработки Document Server callback. CallbackKey={CallbackKey}", request?.Key);
            return Ok(new { error = 1, message = ex.Message });
        }
    }

    private void SaveUploadUserActions(Controllers.Entities.FileUploadCallbackRequest request, IReadOnlyCollection<User> users, LinkItem link, DocumentDataModel result)
    {
        // All author ids are joined into one string and stored with every action.
        var userIds = string.Join(",", users.Select(x => x.Id));
        var callbackKey = request.Key;
        // Reads the document again to find its parent directory.
        var document = _documentService.GetDocuments([link.EntityId]).FirstOrDefault();
        var actions = new List<UserActionData>();
        foreach (var user in users)
        {
            var actionData = new UserActionData
            {
                UserId = user.Id,
                Type = UserActionType.DocumentEditFinish,
                EntityType = EntityTypes.Document,
                EntityId = link.EntityId,
                Date = DateTime.UtcNow,
                CustomerId = user.CustomerId,
                Obj = new DocumentEditUserActionJson
                {
                    Request = request,
                    Link = link,
                    Users = userIds,
                    Context = GetApiContext(),
                    DocumentId = link.EntityId,
                    DocumentName = result?.Name
                }
            };

            // Each author gets two actions: one for the document, and one marked as additional for
            // its parent directory.
            var parentActionData = actionData.Clone();
            parentActionData.EntityType = EntityTypes.Directory;
            parentActionData.EntityId = document.DirectoryId;
            parentActionData.IsAdditional = true;

            actions.Add(actionData);
            actions.Add(parentActionData);
        }

        // Anonymous-only saves have no users, so no actions are stored, but the save is still
        // logged.
        if (actions.FastAny())
        {
            _actionService.Save(actions);
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Document Server callback сохранён. DocumentId={DocumentId}; UserIds={UserIds}; CallbackKey={CallbackKey}",
                link.EntityId,
                userIds,
                callbackKey);
        }
    }

    /// <summary>
    /// Проверяет право записи автора callback перед возможным созданием новой версии документа.
    /// </summary>
    /// <param name="link">Ссылка, найденная по данным трек-файла Document Server.</param>
    /// <param name="users">Авторизованные пользователи, которым callback предоставил право записи.</param>
    /// <param name="hasAnonymousAuthor">Признак анонимного автора, который нужно подтвердить публичной ссылкой.</param>
    /// <param name="hasUnknownAuthor">Признак автора без данных для проверки права записи.</param>
    /// <param name="anonymousLinkIds">Ссылки анонимного автора.</param>
    /// <param name="callbackKey">Ключ Document Server callback.</param>
    /// <returns>Ссылка анонимного автора или `null`, если автор авторизован.</returns>
    private LinkItem EnsureUploadCallbackWriteAccess(
        LinkItem link,
        IReadOnlyCollection<User> users,
        bool hasAnonymousAuthor,
        bool hasUnknownAuthor,
        IReadOnlyCollection<long> anonymousLinkIds,
        string callbackKey)
    {
        if (link == null)
        {
            throw new AccessDeniedException("Document Server callback link is not defined");
        }

        // A single unknown author refuses the whole callback, even when the other authors are
        // valid.
        if (hasUnknownAuthor)
        {
            _logger.LogWarning(
                "Сохранение Document Server callback запрещено: автор изменений не определён. DocumentId={DocumentId}; CallbackKey={CallbackKey}",
                link.EntityId,
                callbackKey);

            throw new AccessDeniedException($"Document Server callback author is not defined for document {link.EntityId}");
        }

        // With no signed-in author the callback must have an anonymous author; otherwise it is
        // refused.
        if (users == null || users.Count == 0)
        {
            if (!hasAnonymousAuthor)
            {
                _logger.LogWarning(
                    "Сохранение Document Server callback запрещено: невозможно подтвердить право автора на запись. DocumentId={DocumentId}; CallbackKey={CallbackKey}; HasAnonymousAuthor={HasAnonymousAuthor}",
                    link.EntityId,
                    callbackKey,
                    hasAnonymousAuthor);

                throw new AccessDeniedException($"Document Server callback write access is not confirmed for document {link.EntityId}");
            }
        }

        // Every signed-in author needs Edit right on the document; the first one without it
        // refuses the save.
        foreach (var user in users ?? [])
        {
            if (!_documentService.HasRightsToDocuments(user, AccessType.Edit, [link.EntityId]).Contains(link.EntityId))
            {
                _logger.LogWarning(
                    "Сохранение Document Server callback запрещено. DocumentId={DocumentId}; UserId={UserId}; CallbackKey={CallbackKey}",
                    link.EntityId,
                    user.Id,
                    callbackKey);

                throw new AccessDeniedException($"user {user.Id} does not have write access right to document {link.EntityId}");
            }
        }

        // Anonymous authors are accepted only through a link that still grants write access;
        // signed-in authors alone return null.
        if (hasAnonymousAuthor)
        {
            return GetAnonymousWriteLink(link.EntityId, anonymousLinkIds, callbackKey);
        }

        return null;
    }

    /// <summary>
    /// Получает актуальную анонимную ссылку с правом записи для callback без авторизованных пользователей.
    /// </summary>
    /// <param name="documentId">Идентификатор документа из ссылки.</param>
    /// <param name="anonymousLinkIds">Ссылки анонимного автора из callback.</param>
    /// <param name="callbackKey">Ключ Document Server callback.</param>
    /// <returns>Актуальная ссылка или `null`, если callback не содержит анонимного автора.</returns>
    private LinkItem GetAnonymousWriteLink(long documentId, IReadOnlyCollection<long> anonymousLinkIds, string callbackKey)
    {
        // Without link ids there is no anonymous write link to return.
        if (!anonymousLinkIds.FastAny())
        {
            return null;
        }

        var document = _documentService.GetDocuments([documentId]).FirstOrDefault();
        LinkItem firstWriteLink = null;
        foreach (var linkId in anonymousLinkIds)
        {
            // Each link is reloaded, so its current access type and state are checked, not the
            // state at editing time.
            var currentLink = GetCurrentLink(linkId);
            // The link must exist and grant Edit, the document must exist, and the link must still
            // give Edit right on it; any failure refuses the save.
            if (currentLink == null ||
                !currentLink.AccessType.HasRights(AccessType.Edit) ||
                document == null ||
                !_documentService.HasRightDocument(currentLink, document, AccessType.Edit))
            {
                _logger.LogWarning(
                    "Сохранение Document Server callback запрещено для анонимного автора: внешняя ссылка не даёт актуальное право записи. DocumentId={DocumentId}; CallbackKey={CallbackKey}; LinkId={LinkId}",
                    documentId,
                    callbackKey,
                    linkId);

                throw new AccessDeniedException($"anonymous author does not have write access right to document {documentId}");
            }

            // Returns the first link enumerated that passed, once every link has passed.
            firstWriteLink ??= currentLink;
        }

        return firstWriteLink;
    }

    /// <summary>
    /// Reads the link from the repository by its numeric id.
    /// </summary>
    private LinkItem GetCurrentLink(long linkId)
    {
        _linkItemRepository.GetLink(linkId);
        return _linkItemRepository.GetLink(linkId);
    }

    /// <summary>
    /// История.
    /// </summary>
    /// <param name="id">Id.</param>
    /// <param name="count">Count.</param>
    /// <param name="offset">Offset.</param>
    /// <returns>The <see cref="IActionResult"/>.</returns>
    [HttpGet]
    [Route("History")]
    [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
    public IActionResult History(long id, int count, int offset)
    {
        // A missing document answers 400 before the rights check.
        var document = _documentService.GetDocuments([id]).FirstOrDefault();
        if (document == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51019, "NotFoundAll");
        }

       
        // Read right is required to see the history.
        var has = _documentService.HasRightsToDocuments(CurrentUser, AccessType.Read, [id]);
        if (has.Contains(id) == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
        }

        // Note the argument order: count comes before offset, matching the service signature.
        var result = _actionService.HistoryViewList(id, CurrentUser, EntityTypes.Document, count, offset);
        return Ok(result);
    }
}
