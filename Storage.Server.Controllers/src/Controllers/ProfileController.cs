/*
 * Serves user-profile API calls for the caller's customer: avatar upload and download, creating
 * and updating users, e-mail confirmation, a paged user list and the filter lists with counters
 * shown beside it. Avatar upload checks the bytes decode as an image, saves them through the
 * external storage factory and publishes a message carrying the returned storage id. Profile
 * update decides between a self-edit and an admin edit of another user; a self-edit has its
 * customer, login, status, external id and roles overwritten with stored values before the update
 * is saved and then published. User listing and filter counting are scoped to the caller's
 * customer id. GetServerUrl supplies the base URL used by registration, profile update and e-mail
 * confirmation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Services.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// The class-level [Authorize] covers every action, so ConfirmEmail also needs an authenticated
    /// caller; the [controller] token makes the route prefix api/v1/Profile.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProfileController : V2.BaseControllerV2
    {
        /// <summary>
        /// Injected services, assigned once in the constructor and only read afterwards.
        /// </summary>
        private readonly IAvatarManager _avatarManager;
        private readonly IRabbitMqService _rabbitMqService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IExternalStorageFactory _externalStorageFactory;
        private readonly IChatUserManager _userManager;
        private readonly IProfileFiltersRepository _profileFiltersRepository;
        private readonly IProfileUsersRepository _profileUsersRepository;
        private readonly IUserRepository _userRepository;
        private readonly IRoleService _roleService;
        private readonly IRegistrationManager _registrationManager;
        private readonly IRoleRepository _roleRepository;
        private readonly ICustomersService _customersService;

        public ProfileController(
            IChatUserManager userManager,
            IRabbitMqService rabbitMqService,
            IMessageSettingsService messageSettingsService,
            IExternalStorageFactory externalStorageFactory,
            IAvatarManager avatarManager,
            IProfileFiltersRepository profileFiltersRepository,
            IProfileUsersRepository profileUsersRepository,
            IUserRepository userRepository,
            IRoleService roleService,
            IRegistrationManager registrationManager,
            IRoleRepository roleRepository,
            ICustomersService customersService)
        {
            _customersService = customersService;
            _avatarManager = avatarManager;
            _rabbitMqService = rabbitMqService;
            _messageSettingsService = messageSettingsService;
            _externalStorageFactory = externalStorageFactory;
            _userManager = userManager;
            _profileFiltersRepository = profileFiltersRepository;
            _profileUsersRepository = profileUsersRepository;
            _userRepository = userRepository;
            _roleService = roleService;
            _registrationManager = registrationManager;
            _roleRepository = roleRepository;
        }

        /// <summary>
        /// Validates the upload, buffers it, checks it decodes as an image, stores the bytes, then
        /// publishes a message describing where they went; no database row is written here.
        /// </summary>
        [HttpPost]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = int.MaxValue)]
        [RequestSizeLimit(737280000)]
        [DisableRequestSizeLimit]
        [Route("UploadAvatar")]
        [Authorize]
        [RequiresPermission(new[] { "users.update" })]
        public IActionResult UploadAvatar([FromForm] FileModel file)
        {
            if (file == null)
            {
                return BadRequest("Collection is empty");
            }

            // Avatars are filed under both the contact and the user, so a user without a contact
            // id is rejected before anything is read from the upload.
            var person = CurrentUser.ContactId;
            if (person == null)
            {
                return BadRequest("User did not have contact information");
            }

            // Order matters: the storage call below reads ExtId from entities[0], which is the
            // contact entry.
            var entities = new List<PersistAvatarEntity>();

            // add contact id for storage on server
            entities.Add(new PersistAvatarEntity { Id = person.Value, Type = AvatarType.Contact });
            // add current user id for storage on server
            entities.Add(new PersistAvatarEntity { Id = CurrentUser.Id, Type = AvatarType.User });

            // The file name is HTML-decoded, so a name sent as "a&amp;b.png" is stored as
            // "a&b.png"; the length is the form file's declared length.
            var avatarMessage = new PersistAvatarImageMessage
            {
                Entities = entities,
                FileName = WebUtility.HtmlDecode(file.FileName),
                MimeType = file.FormFile.ContentType,
                CurrentUserId = CurrentUser.Id,
                ContentLength = file.FormFile.Length
            };

            // The whole upload is buffered in memory so the same bytes can be read twice, once for
            // the decode check and once for storage.
            var stream = new MemoryStream();
            file.FormFile.CopyTo(stream);
            try
            {
                stream.Position = 0;
                // Decoding into a bitmap is the only content check: bytes the decoder cannot read
                // are rejected before anything is stored or published. The bitmap is disposed at
                // once, since only a successful decode matters. (SkiaSharp, as AvatarUploadService
                // decodes: System.Drawing throws PlatformNotSupportedException off Windows.)
                using (var _ = SkiaSharp.SKBitmap.Decode(stream.ToArray()) ?? throw new FormatException()) { }
            }
            catch (Exception)
            {
                // Any failure in the check, including the FormatException raised when Decode
                // returns null, becomes a 400.
                return BadRequest("Unknown image format");
            }

            // CopyTo left the position at the end and ToArray does not move it, so the stream must
            // be rewound here or Save would read nothing.
            stream.Position = 0;
            // Blocks on the async factory call and passes null as the user argument.
            var service = _externalStorageFactory.GetByUserAsync(null).GetAwaiter().GetResult();
            // The id returned by Save is put on the message before publishing, so the message
            // points at the stored bytes.
            avatarMessage.FileStorageId = service.Save(new PersistStorageRequest
            {
                ExternalId = entities[0].ExtId ?? "",
                Stream = stream
            });

            _rabbitMqService.Publish(avatarMessage);
            // Answers with the constant -1, not the storage id.
            return Ok(-1);
        }

        /// <summary>
        /// Registers the user through the registration manager, reloads it from the user
        /// repository, applies the requested role ids, and echoes the request's user model with the
        /// new id filled in.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Authorize]
        [Route("Add")]
        [RequiresPermission(new[] { "users.create" })]
        public IActionResult AddProfile([FromBody] AddProfileRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // create user and contact and role
            var user = request.User;

            // request.User must be present; the password is read from the request itself, and the
            // customer always comes from the caller, not the request.
            var data = new CheckCodeRequest();
            data.CustomerId = CurrentUser.CustomerId;
            data.FirstName = user.FirstName;
            data.Surname = user.Surname;
            data.MiddleName = user.MiddleName;
            data.Email = user.Email;
            data.Phone = user.PhoneNumber;
            data.UrlServerName = GetServerUrl();
            data.UserPassword = request.Password;

            var created = _registrationManager.AddUser(data, CurrentUser);
            // Reloaded through the repository because UpdateRoles takes that model rather than the
            // value AddUser returned.
            var model = _userRepository.Get(created.Id, null);

            // Roles must be a non-null list; only the ids are passed on.
            _roleService.UpdateRoles(request.User.Roles.Select(x => x.Id).ToList(), model, CurrentUser);
            user.Id = created.Id;
            return Ok(user);
        }

        /// <summary>
        /// A caller edits either their own profile or, as an admin of the same customer, another
        /// user's; only the second path may change privileged fields.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("Update")]
        public IActionResult UpdateProfile([FromBody] UpdateProfileRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // An e-mail is checked only when one is sent; ParseEmail yielding an empty string
            // marks it invalid and throws.
            if (!string.IsNullOrEmpty(request.Email))
            {
                var email = request.Email.ParseEmail();
                if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(request.Email))
                {
                    throw new ArgumentException("Email not valid");
                }
            }

            // The caller is resolved through the repository, and the edited user defaults to the
            // caller.
            var caller = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
            var user = caller;
            var device = CurrentIdentity.Device;
            var allowPrivilegedChanges = false;

            // The admin path needs a positive id that differs from the caller's and admin rights
            // in the caller's own customer; request.Id 0, or the caller's own id, falls through to
            // a self-edit.
            if (request.Id > 0 && caller.Id != request.Id && _customersService.IsAdmin(caller, caller.CustomerId))
            {
                // The current device belongs to the caller, not to the user being edited, so it is
                // not passed on.
                device = null;

                user = _userManager.Get(request.Id);
                if (user == null)
                {
                    return StatusCode(404);
                }

                // The target must be in the caller's customer and the caller must be its admin;
                // otherwise 406.
                if (user.CustomerId != caller.CustomerId || !_customersService.IsAdmin(caller, user.CustomerId))
                {
                    return StatusCode(406);
                }

                // Only a super admin may edit a super admin.
                if (user.IsSuperAdmin() && !caller.IsSuperAdmin())
                {
                    return StatusCode(406);
                }

                // Moving the user to another customer also requires admin rights in that
                // destination customer.
                if (request.CustomerId.HasValue)
                {
                    if (request.CustomerId.Value != user.CustomerId && !_customersService.IsAdmin(caller, request.CustomerId))
                    {
                        return StatusCode(406);
                    }
                }

                allowPrivilegedChanges = true;
            }

            // Without privileged rights the request is overwritten with the stored values, so a
            // self-edit cannot change customer, login, status, external id or roles; because the
            // request itself is changed, the published message carries the same values.
            if (!allowPrivilegedChanges)
            {
                request.CustomerId = user.CustomerId;
                request.Login = user.Login;
                request.Status = user.Status;
                request.ExternalId = user.Contact?.ExternalId;
                request.Roles = null;
            }

            var data = new UpdateProfileData()
            {
                NewProfile = request,
                User = user,
                Device = device,
                UrlServerName = GetServerUrl(),
                AllowPrivilegedChanges = allowPrivilegedChanges
            };

            // The update is saved before the message is published; if it throws, nothing is
            // published.
            _userManager.UpdateProfile(data);

            var updateMessage = new UpdateProfileMessage()
            {
                NewProfile = request,
                User = user
            };

            _rabbitMqService.Publish(updateMessage);
            return Ok();
        }

        /// <summary>
        /// Uses the configured ApiUrl setting, falling back to this request's host (with port, if
        /// any) when none is set.
        /// </summary>
        private string GetServerUrl()
        {
            return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, Request.Host.ToUriComponent());
        }

        [HttpGet]
        [Authorize]
        [Route("GetAvatar")]
        public IActionResult GetAvatar(long id, int numPhoto)
        {
            // Both the stream and the avatar metadata are needed; either missing gives 404 with
            // the requested id.
            var avatar = _avatarManager.GetAvatar(id, numPhoto);
            var response = new HttpResponseMessage();
            if (avatar?.Stream == null || avatar?.Avatar == null)
            {
                return NotFound($"Avatar not found {id}");
            }

            var stream = avatar.Stream;
            var avatarEntity = avatar.Avatar;
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new StreamContent(stream);
            response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(avatarEntity.MimeType);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = avatarEntity.FileName };

            // The stored MIME type and file name are sent with the stream.
            return File(stream, avatarEntity.MimeType, avatarEntity.FileName);
        }

        [HttpGet]
        [Route("ConfirmEmail")]
        public IActionResult ConfirmEmail(string code)
        {
            // Passes the code and the base URL to the user manager and returns its result as the
            // body.
            return Ok(_userManager.ConfirmEmail(code, GetServerUrl()));
        }

        [HttpPost]
        [Authorize]
        [Route("Users")]
        [RequiresPermission(new[] { "users.read" })]
        public IActionResult GetUsers([FromBody] GetProfileUsersRequest request)
        {
            // Results are always limited to the caller's customer; paging, sorting and the text
            // query come from the request unchanged.
            var filters = request.Filters;
            var conditions = new ProfileUserConditions
            {
                CustomerIds = new List<int> { CurrentUser.CustomerId },
                Count = request.Count,
                Offset = request.Offset,
                SortOrder = request.SortOrder,
                SortField = request.SortField,
                Query = request.Query
            };

            if (filters != null)
            {
                // Active values are cast to UserStatus; a null list stays null.
                conditions.Statuses = filters?.Active?.Select(x => (UserStatus)x).ToList();
                conditions.Roles = filters?.Roles;
                conditions.Departments = filters?.Department;
                // The e-mail filter applies only when exactly one value is sent. Any other count
                // gives null, meaning no e-mail filter.
                conditions.EmailActivated = filters?.Email?.FastAny() == true && filters.Email.Count == 1 ? (int)filters.Email.First() : null;
            }

            // The same conditions object feeds both the page query and the total count, so they
            // use the same filters.
            var result = _profileUsersRepository.GetList(conditions);
            var response = new ProfileUsersResponse
            {
                Offset = request.Offset,
                Count = request.Count,
                TotalCount = _profileUsersRepository.GetCount(conditions),
                Users = result.Select(MapUser).ToList()
            };

            return Ok(response);
        }

        /// <summary>
        /// Flattens repository data into the API model; Roles must be non-null, and RoleTypes keeps
        /// each type once, so roles of types A, A, B give [A, B].
        /// </summary>
        private static ProfileUser MapUser(ProfileUserData data)
        {
            var user = new ProfileUser
            {
                Id = data.Id,
                Name = data.Name,
                Surname = data.Surname,
                MiddleName = data.MiddleName,
                Email = data.Email,
                BirthDate = data.BirthDate,
                PhoneNumber = data.PhoneNumber,
                Department = new CatalogValue()
                {
                    Name = data.DepartmentName,
                    Id = data.DepartmentId
                },
                RoleTypes = data.Roles.Select(x => x.Type).Distinct().ToList(),
                Roles = data.Roles.Select(X => new CatalogValue() { Id = X.Id, Name = X.Name }).ToList(),
                UserStatus = data.Status
            };

            // The JSON column is optional and only Position is read from it.
            if (!string.IsNullOrEmpty(data.Json))
            {
                var additional = JsonConvert.DeserializeObject<ContactAdditional>(data.Json);
                user.Position = additional.Position;
            }
            return user;
        }

        /// <summary>
        /// Request all possible filters with counters for current user
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("Filters")]
        [RequiresPermission(new[] { "users.read" })]
        public IActionResult GetFilters()
        {
            var customer = CurrentUser.CustomerId;
            var givenCultureName = CurrentUser.Culture;
            // The status, department and e-mail lists come from the filter repository, blocking on
            // the e-mail one; role counts come from the role repository below.
            var filters = new Dictionary<ProfileFilterType, List<ProfileCountedFilter>>
            {
                {ProfileFilterType.Active, _profileFiltersRepository.GetUserStatusFilter(customer)},
                {ProfileFilterType.Department, _profileFiltersRepository.GetDepartmentsFilter(customer)},
                {ProfileFilterType.Email, _profileFiltersRepository.GetEmailActivationFilterAsync(customer).Result}
            };

            // Filters are added in a fixed order: active, department, type, email.
            var result = new ProfileFiltersResponse { filters = new List<FilterContainer>() };

            // Status names are localized for the caller's culture, while this group's label is
            // left empty.
            result.filters.Add(new FilterContainer
            {
                label = "",
                value = "active",
                list = filters[ProfileFilterType.Active].Select(x =>
                    new FilterValueContainer
                    { label = UserStatusNameMapper.MapToName(x.Id, givenCultureName), value = x.Id, counter = x.Count }).ToList()
            });
            // The group label is localized through message settings; department names are used as
            // stored.
            result.filters.Add(new FilterContainer
            {
                label = UserFilterTexts.Get(_messageSettingsService, givenCultureName, "Filters.Department"),
                value = "department",
                list = filters[ProfileFilterType.Department].Select(x =>
                    new FilterValueContainer
                    { label = x.Name, value = x.Id, counter = x.Count }).ToList()
            });
            // The "type" group lists the customer's roles with their user counts.
            result.filters.Add(new FilterContainer
            {
                label = UserFilterTexts.Get(_messageSettingsService, givenCultureName, "Filters.Type"),
                value = "type",
                list = _roleRepository.GetRolesWithUsersCount(customer, null, null).Select(x =>
                    new FilterValueContainer
                    { label = x.Name, value = x.Id, counter = x.Count }).ToList()
            });
            // The e-mail group has a fixed, unlocalized label.
            result.filters.Add(new FilterContainer
            {
                label = "Email", value = "email",
                list = filters[ProfileFilterType.Email].Select(x => new FilterValueContainer
                { label = x.Name, value = x.Id, counter = x.Count }).ToList()
            });
            return Ok(result);
        }
    }
}
