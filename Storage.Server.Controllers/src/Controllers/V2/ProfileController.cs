/*
 * Exposes the profile HTTP API under api/v2/Profile (ASP.NET Core replaces the [controller] token
 * with the class name minus its suffix). The actions do little work themselves. Each one binds its
 * input, adds the caller taken from CurrentUser, and passes both to one of three injected
 * services: the local profile service, the profile service, or the user-data migration service.
 * The result goes back as a 200 response. Only the avatar download shapes its response itself,
 * setting the content type, cache header and entity tag. Access rules sit in the attributes:
 * [Authorize] on most actions and RequiresPermission strings on the admin operations.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System.IO;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Services;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Profiles;

namespace Storage.Server.Controllers.Controllers.V2
{
    /// <summary>
    /// Профиль
    /// </summary>
    [Route("api/v2/[controller]")]
    public class ProfileController : BaseControllerV2
    {
        /// <summary>
        /// Profile queries for the user list. Set once by the constructor from dependency injection
        /// and never reassigned.
        /// </summary>
        readonly IProfileService _profileService;
        /// <summary>
        /// Backs most actions here: avatars, profile add and update, filters, safe delete and
        /// block, and server URL resolution.
        /// </summary>
        readonly ILocalProfileService _localProfileService;
        /// <summary>
        /// Serves every endpoint that requires users.managediskdata.transfer.
        /// </summary>
        readonly IUserDataMigrationService _userDataMigrationService;
        readonly IChatUserManager _userManager;

        public ProfileController(
            ILocalProfileService localProfileService,
            IUserDataMigrationService userDataMigrationService,
            IChatUserManager userManager,
            IProfileService profileService)
		{
            _profileService = profileService;
            _localProfileService = localProfileService;
            _userDataMigrationService = userDataMigrationService;
            _userManager = userManager;
        }

        /// <summary>
        /// Add user avatar
        /// </summary>
        [HttpPost]
        [RequestFormLimits(
            ValueLengthLimit = int.MaxValue,
            MultipartBodyLengthLimit = 10485760L)]
        [RequestSizeLimit(10485760L)]
        [Route("UploadAvatar")]
        [Authorize]
        public async Task<IActionResult> UploadAvatar([FromForm] FileModel file)
        {
            // Passes ModelState and HttpContext through so the service can read the uploaded form
            // and record validation errors. Whatever the service returns is sent back unchanged.
            // The size limits above, 10485760 bytes (10 × 1024 × 1024), cap the multipart body and
            // the whole request. ValueLengthLimit set to int.MaxValue removes the per-value cap on
            // form fields.
            var uploadResult = await _localProfileService.UploadAvatarAsync(file, HttpContext, ModelState, CurrentUser).ConfigureAwait(false);

            return Ok(uploadResult);
        }

        [HttpDelete]
        [Route ("DeleteAvatar")]
        [Authorize]
        public IActionResult DeleteAvatar([FromQuery] long userId)
		{
            // The target userId comes from the query string and the caller is passed alongside it.
            // Any decision about who may delete which avatar is left to the service. The empty 200
            // carries no body.
            _localProfileService.DeleteAvatar(userId, CurrentUser);
            return Ok();            
        }

        [HttpGet]
        [Authorize]
        [Route("GetSome")]
        public IActionResult GetSome()
        {
            // Builds a read-only snapshot of the caller's own profile in the shape of an
            // UpdateProfileRequest. This lets a client edit the returned object and post it back.
            // Name is filled from the contact's FullName, not composed from the separate name
            // parts.
            Storage.Server.Contracts.Entities.Contact currentContact = CurrentUser.Contact;
            var data = new Storage.Server.Contracts.Chat.V2.Contacts.UpdateProfileRequest
            {
                CustomerId = CurrentUser.CustomerId,
                BirthDate = currentContact.BirthDate,
                FirstName = currentContact.FirstName,
                MiddleName = currentContact.MiddleName,
                Surname = currentContact.Surname,
                Email = currentContact.Email,
                Name = currentContact.FullName
            };

            return Ok(data); 
        }

        [HttpPost]
        [Authorize]
        [Route("Add")]
        [RequiresPermission(new[] { "users.create" })]
        public async Task<IActionResult> AddProfile([FromBody] FullUserInfoModel request)
        {
            // The response echoes the bound request body rather than anything the service
            // produces, so any values the service assigns are not visible to the client here.
            await _localProfileService.AddProfileAsync(request, HttpContext, CurrentUser).ConfigureAwait(false);

            return Ok(request);
        }

        [HttpPost]
        [Authorize]
        [Route("Update")]
        public IActionResult UpdateProfile([FromBody] ProfileUser request)
        {
            // Also passes the device from CurrentIdentity, not only the user, so the service can
            // tell which device made the change. Like AddProfile, it echoes the request as the
            // response.
            _localProfileService.UpdateProfile(request, HttpContext, CurrentIdentity.Device, CurrentUser);

            return Ok(request);
        }

        [HttpGet]
        [Route("GetAvatar")]
        public IActionResult GetAvatar(
            [FromQuery] long id,
            AvatarType type = AvatarType.User,
            int numPhoto = 0,
            string secure = null)
        {
            // This action carries no [Authorize] attribute, and the caller read here is passed on
            // to GetAvatar together with the optional secure string.
            var user = CurrentUser;
            AddSecurePolicy();

            // The service returns both the avatar metadata and an open content stream. File()
            // takes the stream and sends it as the response body.
            var data = _localProfileService.GetAvatar(id, type, numPhoto, secure, user);
            AvatarEntity avatar = data.Avatar;
            Stream result = data.Stream;

            // An empty or null stored MIME type falls back to image/png.
            var mimeType = string.IsNullOrEmpty(avatar.MimeType) ? "image/png" : avatar.MimeType;

            // Allow client to use HTTP cache to avoid re-fetching the same avatar on every render.
            Response.Headers[HeaderNames.CacheControl] = "private, max-age=86400, must-revalidate";
            // The tag is built from the avatar's id and byte size. For example, id 42 with size
            // 1024 gives "av-42-1024". A replaced avatar with a different size gets a new tag,
            // while a same-size replacement under the same id keeps the old one. Together with
            // max-age 86400 (one day) and must-revalidate, this lets browsers reuse a cached image
            // and revalidate it once it goes stale.
            var etag = new EntityTagHeaderValue($"\"av-{avatar.Id}-{avatar.FileSize}\"");
            return File(result, mimeType, default(DateTimeOffset?), etag);
        }

        [HttpGet]
        [Authorize]
        [Route("ConfirmEmail")]
        public IActionResult ConfirmEmail(string code)
        {
            // The server URL is taken from the current request and handed to the user manager with
            // the confirmation code. The message string the manager returns becomes the response
            // body.
            string serverUrl = _localProfileService.GetServerUrl(Request);

            string message = _userManager.ConfirmEmail(code, serverUrl);

            return Ok(message);
        }

        [HttpPost]
        [Authorize]
        [Route("Users")]
        [RequiresPermission(new[] { "users.read" })]
        public IActionResult GetUsers([FromBody] GetProfileUsersRequest request)
        {
            // A missing or unparsable body binds to null and is rejected with 400 before any
            // service call.
            if (request is null)
            {
                return BadRequest();
            }

            var requestUser = CurrentUser;
            // Overwrites any ServerUrl the client sent with one derived from this request.
            request.ServerUrl = _localProfileService.GetServerUrl(Request);
            var response = _profileService.GetProfileUsersResponse(request, requestUser);

            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("SafeDeleteUsers")]
        [RequiresPermission(new[] { "users.delete" })]
        public IActionResult SafeDeleteUsers([FromBody] SafeDeleteUsersRequest request)
        {
            var results = _localProfileService.SafeDeleteUsers(request, CurrentUser);
            // Splits each result into two parallel lists built in the same order, so index i in
            // TaskIds and in MigrationBatchTaskIds refer to the same result. The client posts this
            // same object back to SafeDeleteUsersStatus.
            return Ok(new SafeDeleteUsersResponse
            {
                TaskIds = results.Select(x => x.TaskId).ToList(),
                MigrationBatchTaskIds = results.Select(x => x.MigrationBatchTaskId).ToList()
            });
        }

        [HttpPost]
        [Authorize]
        [Route("SafeDeleteUsersStatus")]
        [RequiresPermission(new[] { "users.delete" })]
        public IActionResult SafeDeleteUsersStatus([FromBody] SafeDeleteUsersResponse request)
        {
            // Takes the SafeDeleteUsersResponse returned earlier as its input, so status is looked
            // up by the task ids the client was given.
            var results = _localProfileService.GetSafeDeleteUsersStatus(request, CurrentUser);
            return Ok(new SafeDeleteUsersStatusResponse
            {
                Results = results
            });
        }

        [HttpPost]
        [Authorize]
        [Route("SafeBlockUsers")]
        [RequiresPermission(new[] { "users.status.management" })]
        public IActionResult SafeBlockUsers([FromBody] SafeBlockUsersRequest request)
        {
            // Mirrors the delete flow. The returned task ids are wrapped in a response that the
            // client later posts back to SafeBlockUsersStatus.
            var taskIds = _localProfileService.SafeBlockUsers(request, CurrentUser);
            return Ok(new SafeBlockUsersResponse { TaskIds = taskIds });
        }

        [HttpPost]
        [Authorize]
        [Route("SafeBlockUsersStatus")]
        [RequiresPermission(new[] { "users.status.management" })]
        public IActionResult SafeBlockUsersStatus([FromBody] SafeBlockUsersResponse request)
        {
            // Accepts the earlier SafeBlockUsersResponse and returns one status set per submitted
            // task as Results.
            var results = _localProfileService.GetSafeBlockUsersStatus(request, CurrentUser);
            return Ok(new SafeBlockUsersStatusResponse { Results = results });
        }

        [HttpPost]
        [Authorize]
        [Route("MigrateUserData")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult MigrateUserData([FromBody] MigrateUserDataRequest request)
        {
            // Every migration endpoint from here through RetryUserDataMigration requires the same
            // users.managediskdata.transfer permission and only forwards the request and caller to
            // the migration service.
            var response = _userDataMigrationService.MigrateUserData(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("UserDataMigrationBatchStatus")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult UserDataMigrationBatchStatus([FromBody] UserDataMigrationBatchStatusRequest request)
        {
            var response = _userDataMigrationService.GetUserDataMigrationBatchStatus(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("UserDataMigrationPairStatus")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult UserDataMigrationPairStatus([FromBody] UserDataMigrationPairStatusRequest request)
        {
            var response = _userDataMigrationService.GetUserDataMigrationPairStatus(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("UserDataMigrationPairReport")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult UserDataMigrationPairReport([FromBody] UserDataMigrationPairReportRequest request)
        {
            var response = _userDataMigrationService.GetUserDataMigrationPairReport(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("UserDataMigrationHistory")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult UserDataMigrationHistory([FromBody] UserDataMigrationHistoryRequest request)
        {
            var response = _userDataMigrationService.GetUserDataMigrationHistory(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("UserDataMigrationBatches")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult UserDataMigrationBatches([FromBody] UserDataMigrationBatchesRequest request)
        {
            var response = _userDataMigrationService.GetUserDataMigrationBatches(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("CancelUserDataMigration")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult CancelUserDataMigration([FromBody] CancelUserDataMigrationRequest request)
        {
            // Cancellation returns an empty 200, so the client gets no status back and must query
            // the batch or pair status endpoints to see the outcome.
            _userDataMigrationService.CancelUserDataMigration(request, CurrentUser);
            return Ok();
        }

        [HttpPost]
        [Authorize]
        [Route("CancelUserDataMigrationBatch")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult CancelUserDataMigrationBatch([FromBody] CancelUserDataMigrationBatchRequest request)
        {
            _userDataMigrationService.CancelUserDataMigrationBatch(request, CurrentUser);
            return Ok();
        }

        [HttpPost]
        [Authorize]
        [Route("RetryUserDataMigration")]
        [RequiresPermission(new[] { "users.managediskdata.transfer" })]
        public IActionResult RetryUserDataMigration([FromBody] RetryUserDataMigrationRequest request)
        {
            // Unlike the cancel actions, retry returns the service's response.
            var response = _userDataMigrationService.RetryUserDataMigration(request, CurrentUser);
            return Ok(response);
        }

        [HttpPost]
        [Authorize]
        [Route("Filters")]
        [RequiresPermission(new[] { "users.read" })]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            // Requires users.read, the same permission as the Users listing, and returns filter
            // data for the condition posted in the body.
            var response = _localProfileService.GetFilters(request, CurrentUser);

            return Ok(response);
        }

        [HttpGet]
        [Authorize]
        [Route("DefaultUserFilters")]
        public async Task<IActionResult> GetDefaultFilters([FromQuery] int count)
        {
            // Needs only an authenticated caller, with no RequiresPermission. The count from the
            // query string defaults to 0 when it is absent and goes to the service unchecked.
            var response = await _localProfileService.GetDefaultFiltersAsync(count, CurrentUser).ConfigureAwait(false);

            return Ok(response);
        }

    }
}
