/*
 * Exposes the document store over HTTP under api/v1/Documents. Each action forwards its bound
 * arguments, usually with the base class's CurrentUser, to the one injected ILocalDocumentsService
 * and returns that service's IActionResult unchanged. All lookup, validation and response shaping
 * therefore happen in the service. Access is decided before an action runs: the class-level
 * [Authorize] applies unless an action carries [AllowAnonymous], and each
 * RequiresResolvedPermission attribute names a resolver type. Several of these attributes can
 * stack on one action, one for each kind of id it takes. Several actions share a route or a name
 * and are told apart only by HTTP verb.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Services;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;


namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// ASP.NET Core replaces [controller] with the class name minus its "Controller" suffix, so
    /// every route below starts with api/v1/Documents. Only the actions marked [AllowAnonymous]
    /// skip the authentication required here.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class DocumentsController : BaseController2
    {
        /// <summary>
        /// This is the controller's only dependency and holds every behaviour. Changing what an
        /// endpoint does means changing the service, not this class.
        /// </summary>
        private readonly ILocalDocumentsService _documents;

        public DocumentsController(ILocalDocumentsService documents)
        {
            _documents = documents;
        }

        /// <summary>
        /// POST to the bare route binds a DocumentRequestModel from the body. The GET overload
        /// named Get below serves the same path with a query id, and the verb alone decides which
        /// one runs.
        /// </summary>
        [HttpPost]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Get([FromBody] DocumentRequestModel request)
        {
            return _documents.Get(request, CurrentUser);
        }

        [HttpGet]
        [Route("GetPath")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetPath(long id)
        {
            return _documents.GetPath(id, CurrentUser);
        }

        /// <summary>
        /// Takes two ids, a directory and a file, and attaches one resolver attribute for each
        /// argument.
        /// </summary>
        [HttpGet]
        [Route("GetDocPath")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult GetDocPath(long dirId, long fileId)
        {
            return _documents.GetDocPath(dirId, fileId, CurrentUser);
        }

        [HttpGet]
        [Route("")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Get(long id)
        {
            return _documents.Get(id, CurrentUser);
        }

        [HttpGet]
        [Route("OldLink")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult OldLink(long id)
        {
            return _documents.OldLink(id, CurrentUser);
        }

        /// <summary>
        /// fileId, offset and count are nullable and are forwarded as null when absent, so the
        /// paging defaults for this call live in the service. Unlike most actions, no CurrentUser
        /// is passed.
        /// </summary>
        [HttpGet]
        [Route("Versions")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult GetVersions(long id, long? fileId = null, int? offset = null, int? count = null)
        {
            return _documents.GetVersions(id, fileId, offset, count);
        }

        /// <summary>
        /// Paging here has fixed defaults: a request with only id asks for entries from offset 0,
        /// at most 100 of them. No CurrentUser is passed to the service.
        /// </summary>
        [HttpGet]
        [Route("EditorHistory")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetEditorHistory(long id, int offset = 0, int count = 100)
        {
            return _documents.GetEditorHistory(id, offset, count);
        }

        /// <summary>
        /// Selects one stored editor-history entry by versionId within document id. As with the
        /// history list, the service receives no user.
        /// </summary>
        [HttpGet]
        [Route("EditorHistoryData")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetEditorHistoryData(long id, long versionId)
        {
            return _documents.GetEditorHistoryData(id, versionId);
        }

        /// <summary>
        /// No resolver attribute is attached, so only the class-level authentication gates this
        /// call.
        /// </summary>
        [HttpPost]
        [Route("ForbiddenExtensions")]
        public IActionResult ForbiddenExtensions([FromBody] ForbiddenUploadExtensionsRequest request)
        {
            return _documents.ForbiddenExtensions(request, CurrentUser);
        }

        /// <summary>
        /// The body is checked by the request resolver, but the service call receives no
        /// CurrentUser.
        /// </summary>
        [HttpPost]
        [Route("RestoreVersion")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult RestoreVersion([FromBody] RestoreDocumentVersionRequest request)
        {
            return _documents.RestoreVersion(request);
        }

        /// <summary>
        /// With only text supplied, the search runs with a null directoryId and SearchField.All. No
        /// resolver attribute is attached.
        /// </summary>
        [HttpGet]
        [Route("Search")]
        public IActionResult Search(string text, long? directoryId = null, SearchField field = SearchField.All)
        {
            return _documents.Search(text, directoryId, field, CurrentUser);
        }

        [HttpGet]
        [Route("Read")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Read(long id)
        {
            return _documents.Read(id, CurrentUser);
        }

        /// <summary>
        /// Bulk variant that takes an array of MassOperationRequest. Share below takes a single
        /// request, and UnShareBulk and UnShare follow the same pairing.
        /// </summary>
        [HttpPost]
        [Route("ShareBulk")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult ShareBulk([FromBody] MassOperationRequest[] request)
        {
            return _documents.ShareBulk(request, CurrentUser);
        }

        [HttpPost]
        [Route("Action")]
        public IActionResult SaveAction([FromBody] DocumentServerActionRequest request)
        {
            return _documents.SaveAction(request, CurrentUser);
        }

        [HttpPost]
        [Route("Share")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Share([FromBody] MassOperationRequest request)
        {
            return _documents.Share(request, CurrentUser);
        }

        /// <summary>
        /// DlpCheck is open to anonymous callers, while the batch form below requires
        /// authentication. CurrentUser is still forwarded, and what it holds for an anonymous
        /// caller is up to the base class.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("DlpCheck")]
        public IActionResult CheckFileNeedScan([FromBody] FileDlpScanRequest request)
        {
            return _documents.CheckFileNeedScan(request, CurrentUser);
        }

        [HttpPost]
        [Route("DlpCheckBatch")]
        public IActionResult CheckBatchNeedScan([FromBody] BatchDlpScanRequest request)
        {
            return _documents.CheckBatchNeedScan(request, CurrentUser);
        }

        [HttpPost]
        [Route("UnShareBulk")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShareBulk([FromBody] MassOperationRequest[] request)
        {
            return _documents.UnShareBulk(request, CurrentUser);
        }

        [HttpPost]
        [Route("UnShare")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShare([FromBody] MassOperationRequest request)
        {
            return _documents.UnShare(request, CurrentUser);
        }

        /// <summary>
        /// Takes no arguments, so the result depends only on CurrentUser.
        /// </summary>
        [HttpGet]
        [Route("GetShares")]
        public IActionResult GetShares()
        {
            return _documents.GetShares(CurrentUser);
        }

        /// <summary>
        /// Single delete by query id using the HTTP DELETE verb. The POST "Delete" action below
        /// deletes the items in a MassOperationRequest body instead.
        /// </summary>
        [HttpDelete]
        [Route("")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Delete(long id)
        {
            return _documents.Delete(id, CurrentUser);
        }

        [HttpPost]
        [Route("Delete")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Delete([FromBody] MassOperationRequest request)
        {
            return _documents.Delete(request, CurrentUser);
        }

        /// <summary>
        /// Like RestoreVersion, this passes only the request body to the service, without
        /// CurrentUser.
        /// </summary>
        [HttpPost]
        [Route("DeleteVersions")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult DeleteVersions([FromBody] DocumentDeleteVersionModel request)
        {
            return _documents.DeleteVersions(request);
        }

        [HttpGet]
        [Route("SharedUsers")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetShared(long id)
        {
            return _documents.GetShared(id, CurrentUser);
        }

        [HttpPost]
        [Route("Restore")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Restore([FromBody] MassOperationRequest request)
        {
            return _documents.Restore(request, CurrentUser);
        }

        /// <summary>
        /// Anonymous creation is allowed, and the resolver attribute sets ApplyToAnonymous = true.
        /// That flag appears in this controller only on actions that also carry [AllowAnonymous].
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("Create")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Create([FromBody] Services.CreateDocumentRequest request)
        {
            return _documents.Create(request, CurrentUser);
        }

        [HttpPost]
        [Route("Move")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Move([FromBody] MassOperationRequest request)
        {
            return _documents.Move(request, CurrentUser);
        }

        [HttpPost]
        [Route("Conflict")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Conflict([FromBody] MassOperationRequest request)
        {
            return _documents.Conflict(request, CurrentUser);
        }

        /// <summary>
        /// IsExists and GetIdByName both look a name up inside directoryId, so only the
        /// directory-argument resolver is attached.
        /// </summary>
        [HttpGet]
        [Route("IsExists")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult IsExists(string name, long directoryId)
        {
            return _documents.IsExists(name, directoryId, CurrentUser);
        }

        [HttpGet]
        [Route("GetIdByName")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult GetIdByName(string name, long directoryId)
        {
            return _documents.GetIdByName(name, directoryId, CurrentUser);
        }

        [HttpGet]
        [Route("GetSizeByDocumentId")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetSizeByDocumentId(long documentId)
        {
            return _documents.GetSizeByDocumentId(documentId, CurrentUser);
        }

        /// <summary>
        /// Renaming is exposed as a GET with id and name in the query string.
        /// </summary>
        [HttpGet]
        [Route("Rename")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Rename(long id, string name)
        {
            return _documents.Rename(id, name, CurrentUser);
        }

        /// <summary>
        /// Query-string copy: directoryId, name and fileId default to null, and the service
        /// receives those nulls unchanged. Each of the three id kinds gets its own resolver
        /// attribute.
        /// </summary>
        [HttpGet]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy(long id, long? directoryId = null, string? name = null, long? fileId = null)
        {
            return _documents.Copy(id, directoryId, name, fileId, CurrentUser);
        }

        /// <summary>
        /// Takes the same optional target arguments as the GET Copy, plus a url string that is
        /// passed through unchanged.
        /// </summary>
        [HttpGet]
        [Route("SaveAsUrl")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult SaveAsUrl(string url, long id, long? directoryId = null, string? name = null, long? fileId = null)
        {
            return _documents.SaveAsUrl(url, id, directoryId, name, fileId, CurrentUser);
        }

        /// <summary>
        /// Shares the "Copy" route with the GET overload, and the verb selects between them. This
        /// one reads a DocumentCopyRequestModel from the body.
        /// </summary>
        [HttpPost]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy([FromBody] DocumentCopyRequestModel request)
        {
            return _documents.Copy(request, CurrentUser);
        }

        /// <summary>
        /// The status integer is passed through unchecked, so what each value means is decided by
        /// the service.
        /// </summary>
        [HttpGet]
        [Route("Favorite")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Favorite(long id, int status)
        {
            return _documents.Favorite(id, status, CurrentUser);
        }

        /// <summary>
        /// Without query arguments, the link is generated for EntityTypes.Document with
        /// LinkLifeTimeType.Unlimited and AccessType.Read.
        /// </summary>
        [HttpGet]
        [Route("GenerateLink")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.Document, LinkLifeTimeType lifeTime = LinkLifeTimeType.Unlimited, AccessType accessType = AccessType.Read)
        {
            return _documents.GenerateLink(id, type, lifeTime, accessType, CurrentUser);
        }

        [HttpPost]
        [Route("GenerateLabel")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GenerateLabel([FromBody] GenerateDocumentLabelRequest request)
        {
            return _documents.GenerateLabel(request, CurrentUser);
        }

        [HttpPost]
        [Route("GenerateWebLabel")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GenerateWebLabel([FromBody] GenerateWebLabelRequest request)
        {
            return _documents.GenerateWebLabel(request, CurrentUser);
        }

        [HttpGet]
        [Route("GetWebLabel")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetWebFromLabel(long id)
        {
            return _documents.GetWebFromLabel(id, CurrentUser);
        }

        /// <summary>
        /// Uses PUT and checks both the archive id and the destination directory destDirId.
        /// </summary>
        [HttpPut]
        [Route("Unarchive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult Unarchive(long id, long destDirId)
        {
            return _documents.Unarchive(id, destDirId, CurrentUser);
        }

        /// <summary>
        /// HEAD on "Download" takes the same arguments as the GET below, except preview. Clients
        /// can use it to probe a download without fetching the body.
        /// </summary>
        [HttpHead]
        [AllowAnonymous]
        [Route("Download")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult HeadDownload(long id, bool download = true, bool offline = false, long? fileId = null, string? uid = null)
        {
            return _documents.HeadDownload(id, download, offline, fileId, uid, CurrentUser);
        }

        /// <summary>
        /// Defaults are download = true, offline = false and preview = false, and fileId and uid
        /// are optional. Anonymous callers reach this action, and its resolver has ApplyToAnonymous
        /// = true.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("Download")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Download(long id, bool download = true, bool offline = false, long? fileId = null, string? uid = null, bool preview = false)
        {
            return _documents.Download(id, download, offline, fileId, uid, preview, CurrentUser);
        }

        /// <summary>
        /// This is the only asynchronous action. It returns the service's Task directly without
        /// awaiting it, and the framework awaits it when it runs the action.
        /// </summary>
        [HttpPost]
        [Route("FilePreviews")]
        public Task<IActionResult> GetFilePreviews([FromBody] DocumentsPreviewRequest request)
        {
            return _documents.GetFilePreviews(request, CurrentUser);
        }

        [HttpGet]
        [Route("ChangeType")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult ChangeType(long id, DocumentType type)
        {
            return _documents.ChangeType(id, type, CurrentUser);
        }

        [HttpGet]
        [Route("ChangeVersion")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsFileArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult ChangeVersion(long id, long fileId)
        {
            return _documents.ChangeVersion(id, fileId, CurrentUser);
        }

        /// <summary>
        /// The target format defaults to "pdf" when no type is given.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("Convert")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Convert(long id, string type = "pdf", string? uid = null)
        {
            return _documents.Convert(id, type, uid, CurrentUser);
        }

        /// <summary>
        /// Anonymous and without a resolver, because it takes no document id.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("GetConversionFormats")]
        public IActionResult GetConversionFormats()
        {
            return _documents.GetConversionFormats(CurrentUser);
        }

        /// <summary>
        /// A GET with only query arguments still lifts the form and body size limits. fileSession
        /// is required and uid is optional.
        /// </summary>
        [HttpGet]
        [Route("GetPartialSize")]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(long.MaxValue)]
        [AllowAnonymous]
        public IActionResult GetPartialSize([FromQuery] string fileSession, [FromQuery] string? uid = null)
        {
            return _documents.GetPartialSize(fileSession, uid, CurrentUser);
        }

        /// <summary>
        /// Reads a multipart form holding one file part named data and an optional uid. The form,
        /// multipart and request-size limits are raised to their maximum so large chunks are not
        /// rejected before the action runs.
        /// </summary>
        [HttpPost]
        [Route("UploadPartial")]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(long.MaxValue)]
        [AllowAnonymous]
        public IActionResult UploadPartial([FromForm] IFormFile data, [FromForm] string? uid = null)
        {
            return _documents.UploadPartial(data, uid, CurrentUser);
        }

        /// <summary>
        /// The multipart fields are bound into FileUploadRequest. uid is read from the same form
        /// rather than from the query string.
        /// </summary>
        [HttpPost]
        [Route("Upload")]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(long.MaxValue)]
        [AllowAnonymous]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentRequestPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Upload([FromForm] FileUploadRequest request, [FromForm] string? uid = null)
        {
            return _documents.Upload(request, uid, CurrentUser);
        }

        /// <summary>
        /// Uploading from a URL uses GET on the same "Upload" route as the POST. Its limits are
        /// capped at int.MaxValue instead of long.MaxValue. The query key "uid" binds to linkUid.
        /// </summary>
        [HttpGet]
        [Route("Upload")]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = int.MaxValue)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(int.MaxValue)]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult UploadByUrl(string url, long? id = null, [FromQuery(Name = "uid")] string? linkUid = null)
        {
            return _documents.UploadByUrl(url, id, linkUid, CurrentUser);
        }

        /// <summary>
        /// Every argument is optional, so the service must cope with a request that carries neither
        /// id nor uid. editorType defaults to EditorType.Desktop.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("EditRights")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult EditRights(long? id = null, string? uid = null, long? fileId = null, EditorType editorType = EditorType.Desktop)
        {
            return _documents.EditRights(id, uid, fileId, editorType, CurrentUser);
        }

        [AllowAnonymous]
        [HttpPost]
        [Route("ValidateAccess")]
        public IActionResult ValidateAccess([FromBody] ValidateLinkRequest request)
        {
            return _documents.ValidateAccess(request, CurrentUser);
        }

        /// <summary>
        /// ASP.NET Core route matching ignores case, so this lowercase template matches "Reference"
        /// as well.
        /// </summary>
        [HttpPost]
        [Route("reference")]
        public IActionResult Reference([FromBody] FileReferenceRequest request)
        {
            return _documents.Reference(request, CurrentUser);
        }

        [AllowAnonymous]
        [HttpPost]
        [Route("UploadCallback")]
        public IActionResult UploadCallback([FromBody] FileUploadCallbackRequest request)
        {
            return _documents.UploadCallback(request, CurrentUser);
        }

        /// <summary>
        /// The service receives count before offset, which is the reverse of the order
        /// GetEditorHistory uses. Keep that in mind when changing either signature.
        /// </summary>
        [HttpGet]
        [Route("History")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult History(long id, int count, int offset)
        {
            return _documents.History(id, count, offset, CurrentUser);
        }

        /// <summary>
        /// This is a third path endpoint next to GetPath and GetDocPath, and each calls a different
        /// service method.
        /// </summary>
        [HttpGet]
        [Route("Path")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetDocumentPath(long id)
        {
            return _documents.GetDocumentPath(id, CurrentUser);
        }

        /// <summary>
        /// The body-bound request is checked by both the document-id resolver and the
        /// directory-argument resolver.
        /// </summary>
        [HttpPut]
        [Route("Recognition")]
        [RequiresResolvedPermission(typeof(MyDocumentsDocumentIdPermissionResolver), AllowEmpty = true)]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryArgumentPermissionResolver), AllowEmpty = true)]
        public IActionResult Recognition([FromBody] RecognitionDocumentRequest request)
        {
            return _documents.Recognition(request, CurrentUser);
        }
    }
}
