/*
 * Serves the api/v2/Profile endpoints: avatar upload, deletion and download, reading and updating
 * profiles, admin creation of users, batch safe deletion of users with status polling, and the
 * filter lists for user administration. Most actions follow one shape. They read CurrentUser from
 * the base controller, check the caller's rights through the customers service (answering 406 on
 * refusal), then hand the work to a service or repository. Avatar changes, profile updates and
 * user deletions are published as messages for asynchronous handling. Avatar upload and deletion
 * first save a UserTask, and its id is returned so the client can poll for progress.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileStorage.Contracts.Rest.Impl;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Users;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Controllers.V2.R7.Storage.Server.Api.Host.Controllers
{
    [Route("api/v2/[controller]")]
    public class ProfileController : BaseControllerV2
    {
        private readonly IAvatarManager _avatarManager;
        private readonly IProfileService _profileService;
        private readonly IUserService _userService;
        private readonly IRabbitMqService _rabbitMqService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IPersistFileStorageService _persistFileStorageService;
        private readonly IChatUserManager _userManager;
        private readonly IRoleService _roleService;
        /// <summary>
        /// Stores the UserTask records whose ids are returned by UploadAvatar and SafeDeleteUsers
        /// and read back by SafeDeleteUsersStatus.
        /// </summary>
        private readonly ITaskRepository _taskRepository;
        /// <summary>
        /// Carries DeleteMoveDirectoryMessage in SafeDeleteUsers, while avatar and profile messages
        /// go through _rabbitMqService.
        /// </summary>
        private readonly IBusManager _bus;
        private readonly IFileRepository _fileRepository;
        private readonly ILogger _logger;
        private readonly IUserPositionsService _userPositionsService;
        private readonly IUserFiltersService _userFiltersService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly ICustomersService _customersService;
        private readonly IRegistrationService _registrationService;
        private readonly IEmailService _emailService;
        private readonly IAuthTokenService _authTokenService;
        private readonly IRoleFiltersService _roleFiltersService;
        /// <summary>
        /// A plain bool copied once from the security settings at construction, so later changes to
        /// those settings are not seen by this instance.
        /// </summary>
        private readonly bool _canLikeSearch;

        public ProfileController(
            IChatUserManager userManager,
            IRabbitMqService rabbitMqService, 
            IMessageSettingsService messageSettingsService, 
            IPersistFileStorageService persistFileStorageService, 
            IAvatarManager avatarManager, 
            IProfileService profileService,
            IUserService userService,
            IRoleService roleService,
            ITaskRepository taskRepository,
            ISingleRmqBus bus,
            IFileRepository fileRepository,
            ILoggerFactory loggerFactory,
            IUserPositionsService userPositionsService,
            IUserFiltersService userFiltersService,
            ICustomersService customersService,
            ISecuritySettings securitySettings, 
            IUserQuotasRepository userQuotasRepository,
            IRegistrationService registrationService,
            IEmailService emailService, 
            IAuthTokenService authTokenService, 
            IRoleFiltersService roleFiltersService)
        {
            _avatarManager = avatarManager;
            _profileService = profileService;
            _userService = userService;
            _rabbitMqService = rabbitMqService;
            _messageSettingsService = messageSettingsService;
            _persistFileStorageService = persistFileStorageService;
            _userManager = userManager;
            _roleService = roleService;
            _taskRepository = taskRepository;
            _bus = bus;
            _fileRepository = fileRepository;
            // The logger category comes from the runtime type, so it names the concrete controller
            // class.
            _logger = loggerFactory.CreateLogger(GetType());
            _userPositionsService = userPositionsService;
            _userFiltersService = userFiltersService;
            _customersService = customersService;
            _userQuotasRepository = userQuotasRepository;
            _registrationService = registrationService;
            _emailService =  emailService;
            _authTokenService = authTokenService;
            _roleFiltersService = roleFiltersService;
            _canLikeSearch = securitySettings.CanLikeSearch;
        }

        /// <summary>
        /// upload user avatar
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="400">error</response>
        /// <returns>action result</returns>
        [HttpPost]
        [RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = int.MaxValue)]
        [RequestSizeLimit(737280000)]
        [DisableRequestSizeLimit]
        [Route("UploadAvatar")]
        [Authorize]
        public IActionResult UploadAvatar([FromForm] FileModel file)
        {
            // Rejects a missing form model before any field is read.
            if (file == null)
            {
                return BadRequest("Null object");
            }

            long size = 0;
            MemoryStream memoryStream = new MemoryStream();
            string contentType = string.Empty;
            var fileName = file?.FileName;
            // The target user starts as the id posted in the form; the multipart branch below
            // replaces it with the caller.
            long userId = file.UserId;


            // There are two input paths. When model binding produced no IFormFile, the raw
            // multipart body is parsed by MultipartRequestHelper, and the target user is then
            // always the caller.
            if (file?.FormFile == null)
            {
                var model = MultipartRequestHelper.Multipart(Request, ModelState);

                if (model == null)
                {
                    return BadRequest("Collection is empty");
                }

                // In the manual path the name and declared MIME type come from the parsed part's
                // metadata, not from the form model.
                fileName = model.File.Name;
                contentType = model.File.MimeType;

                // The bytes are buffered in memory so UploadAvatarInternal can rewind the stream
                // for content sniffing and then read it again to save it.
                model.Stream.CopyTo(memoryStream);

                size = model.Stream.Length;
                userId = CurrentUser.Id;
            }
            else
            {
                // In the form path userId keeps the posted value, so one user can upload for
                // another, subject to the HasAccess check below.
                size = file.FormFile.Length;
                file.FormFile.CopyTo(memoryStream);
                contentType = file.FormFile.ContentType;
            }

            var currentUser = CurrentUser;
            // HasAccess decides whether the caller may act on the target user; a refusal is
            // answered with 406 rather than 403.
            if (!_customersService.HasAccess(currentUser, userId))
            {
                return StatusCode(406);
            }

            // This avoids a lookup when the caller targets themself.
            var user = currentUser;
            if (currentUser.Id != userId)
            {
                user = _userService.Get(userId);
            }

            if (user == null)
            {
                return BadRequest("User not found");
            }
            
            // A contact id is required because the avatar is recorded against both the contact and
            // the user.
            if (!user.ContactId.HasValue)
            {
                return BadRequest("User did not have contact information");
            }
         
            // UploadAvatarInternal returns null when the image type is rejected or sniffing
            // throws, which is why the message below names the format.
            var userTask = UploadAvatarInternal(user.ContactId.Value, user.Id, fileName, contentType, size, memoryStream);

            if (userTask == null)
            {
                return BadRequest("Unknown image format");
            }

            _userService.ResetCache(currentUser.Id);

            // The created task is returned so the client can follow the asynchronous processing.
            return Ok(userTask);
        }

        /// <summary>
        /// Validates the image by its content, stores the bytes, saves a UserTask and publishes a
        /// PersistAvatarImageMessage aimed at both the contact and the user. Nothing is stored or
        /// published when validation fails. UploadAvatar and AddProfile both call it; AddProfile
        /// ignores the result.
        /// </summary>
        private UserTask UploadAvatarInternal(
            long contactId,
            long userId,
            string fileName,
            string contentType,
            long length,
            Stream memoryStream)
        {
            // The message lists two targets, the contact entity first and then the user entity, so
            // one upload sets both avatars.
            var entities = new List<PersistAvatarEntity>();
            var contactEntity = new PersistAvatarEntity
            {
                Id = contactId,
                Type = AvatarType.Contact
            };

            entities.Add(contactEntity);

            entities.Add(new PersistAvatarEntity
            {
                Id = userId,
                Type = AvatarType.User
            });

            // HtmlDecode turns an encoded name such as "a&amp;b.png" into "a&b.png" before it is
            // stored.
            var message = new PersistAvatarImageMessage()
            {
                Entities = entities,
                FileName = WebUtility.HtmlDecode(fileName),
                MimeType = contentType,
                CurrentUserId = userId,
                ContentLength = length,
            };

            try
            {
                // The stream is rewound first because the preceding copy or read may leave its
                // position at the end, and GetContentType reads from the current position.
                memoryStream.Position = 0;
                // The type is taken from the bytes themselves, not from the declared contentType.
                // It is lower-cased so the comparisons below do not depend on case.
                var mimeType = memoryStream.GetContentType().ToLowerInvariant();

                var supportedTypes = false;
                // Only JPEG, PNG and BMP pass. For example, a GIF renamed to .png is detected as
                // GIF and produces a null result and a 400 response.
                if (mimeType == "image/jpeg" || mimeType == "image/png" || mimeType == "image/bmp")
                {
                    supportedTypes = true;
                }

                if (!supportedTypes)
                {
                    _logger.LogError("Incorrect file type " + mimeType);
                    return null;
                }
            }
            catch (Exception exc)
            {
                // Any exception during sniffing is logged and treated the same as an unsupported
                // type, returning null.
                _logger.LogError(exc, "Upload avatar error," + exc.Message);
                return null;
            }


            // The stream is rewound again because sniffing may have moved the position, which
            // would otherwise save a truncated or empty file.
            memoryStream.Position = 0;
            // The storage id returned by the save travels on the message so the consumer can find
            // the stored image.
            message.FileStorageId = _persistFileStorageService.SaveByInternalId(contactEntity.ExtId ?? "", memoryStream, null);

            using (var imageRawStream = _persistFileStorageService.GetStream(contactEntity.ExtId ?? "", null))
            {
            }

            // The task belongs to the caller (CurrentUser.Id), not the target user, so a status
            // query for it is tied to whoever uploaded.
            var userTask = new UserTask
            {
                Status = UserTaskStatus.Created,
                UserId = CurrentUser.Id,
                Type = UserTaskType.Uploadphoto,
            };
            // The task is saved before the message is published, so it already exists when a
            // consumer receives it.
            _taskRepository.Save(userTask);

            message.UserTask = userTask;
            _rabbitMqService.Publish(message);

            return userTask;
        }

        /// <summary>
        /// delete user avatar
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="400">error</response>
        /// <returns>action result</returns>
        [HttpDelete]
        [Route("DeleteAvatar")]
        [Authorize]
        public IActionResult DeleteAvatar([FromQuery] long userId)
        {
            // The access check and user resolution are the same as in UploadAvatar.
            var currentUser = CurrentUser;
            if (!_customersService.HasAccess(currentUser, userId))
            {
                return StatusCode(406);
            }

            var user = currentUser;
            if (currentUser.Id != userId)
            {
                user = _userService.Get(userId);
            }

            if (user == null)
            {
                return BadRequest("User not found");
            }

            // The user entity is always included. The contact entity is added only when one
            // exists, so, unlike upload, a user without a contact can still have the avatar
            // deleted.
            var entities = new List<PersistAvatarEntity>();
            var userEntity = new PersistAvatarEntity
            {
                Id = user.Id,
                Type = AvatarType.User
            };

            entities.Add(userEntity);

            if (user.ContactId.HasValue)
                entities.Add(new PersistAvatarEntity
                {
                    Id = user.ContactId.Value,
                    Type = AvatarType.Contact
                });

            var message = new DeleteAvatarImageMessage
            {
                Entities = entities
            };

            // The cache is reset and the deletion is only queued. A 200 response means the message
            // was published, not that the images are gone.
            _userService.ResetCache(userId);

            _rabbitMqService.Publish(message);

            return Ok();
        }

        /// <summary>
        /// get personal data
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="400">error</response>
        /// <returns>action result</returns>
        [HttpGet]
        [Authorize]
        [Route("GetSome")]
        public IActionResult GetSome()
        {
            // Returns the caller's own contact data, using the UpdateProfileRequest type as the
            // response shape and adding the customer id.
            var user = CurrentUser.Contact;
            return Ok(new UpdateProfileRequest
            {
                CustomerId = CurrentUser.CustomerId,
                BirthDate = user.BirthDate,
                FirstName = user.FirstName,
                MiddleName = user.MiddleName,
                Surname = user.Surname,
                Email = user.Email,
                Name = user.FullName
            });
        }

        /// <summary>
        /// Add new profile
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="400">error</response>
        /// <returns>action result</returns>
        [HttpPost]
        [Authorize]
        [Route("Add")]
        public IActionResult AddProfile([FromBody] FullUserInfoModel request)
        {
            // The checks run in a fixed order: body present, caller is some admin, quota present,
            // general information present, customer present.
            if (request == null)
            {
                return BadRequest();
            }

            // This is only a coarse gate; the customer-specific admin check follows once the
            // target customer id is known.
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }

            if (request?.DataStorageQuota == null)
            {
                return BadRequest("request.DataStorageQuota");
            }

            if (request?.GeneralInformation == null)
            {
                return BadRequest("request.GeneralInformation");
            }

            if (request?.GeneralInformation?.Customer == null)
            {
                return BadRequest("request.GeneralInformation.Customer");
            }

            var addAdminUserRequest = new AddAdminUserRequest();
            addAdminUserRequest.CustomerId = (int)request.GeneralInformation.Customer.Id;
            // Super admins may create users for any customer. Other admins must be admin of the
            // requested customer.
            if (!CurrentUser.IsSuperAdmin() && !_customersService.IsAdmin(CurrentUser.Roles, addAdminUserRequest.CustomerId))
            {
                return StatusCode(406);
            }
            addAdminUserRequest.FirstName = request?.GeneralInformation?.FirstName;
            addAdminUserRequest.Surname = request?.GeneralInformation?.Surname;
            addAdminUserRequest.MiddleName = request?.GeneralInformation?.MiddleName;
            addAdminUserRequest.Email = request?.GeneralInformation?.Email;
            addAdminUserRequest.Phone = request?.GeneralInformation?.MobilePhone;
            addAdminUserRequest.UrlServerName = GetServerUrl();
            addAdminUserRequest.BirthDate = request?.AdditionalInformation?.BirthDate;
            addAdminUserRequest.Profile = request?.AdditionalInformation?.InternetAddress;
            addAdminUserRequest.Address = request.AdditionalInformation?.FullAddress?.Name;
            // A missing gender becomes the Gender value 0.
            addAdminUserRequest.Gender = (Gender)(request.AdditionalInformation?.Gender ?? 0);
            addAdminUserRequest.PostIndex = request?.AdditionalInformation?.PostIndex;
            addAdminUserRequest.Country = request?.AdditionalInformation?.Country;
            addAdminUserRequest.Login = request.GeneralInformation.Login;
            addAdminUserRequest.UserType = request.GeneralInformation.UserType;
            addAdminUserRequest.UserStatus = request.GeneralInformation.Status;
            addAdminUserRequest.AdditionalPhoneNumber = request.AdditionalInformation?.PhoneNumber;
            // The login also serves as the external id.
            addAdminUserRequest.ExternalId = request.GeneralInformation.Login;

            User user = null;

            // Duplicates are looked up by email first and, when that finds nothing, by login. A
            // hit on either returns 400 with a user-exists message.
            if (!string.IsNullOrEmpty(addAdminUserRequest.Email))
            {
                user = _userService.GetByEmail(addAdminUserRequest.Email);
            }

            if (user == null && !string.IsNullOrEmpty(addAdminUserRequest.Login))
            {
                user = _userService.Get(addAdminUserRequest.Login);
            }

            if (user != null)
            {
                return BadRequest("Пользователь существует");
            }

            // Only the Id of the returned object is used; the full User entity is then reloaded
            // through the user service.
            var savedUserObj = _registrationService.AddUserByAdmin(addAdminUserRequest);

            var savedUser = _userService.Get(savedUserObj.Id);


            // Roles are applied only when the list has items. Otherwise the echoed request gets an
            // empty list.
            if (request.GeneralInformation.Roles.FastAny())
            {
                _roleService.UpdateRoles(request.GeneralInformation.Roles.Select(x => x.Id).ToList(), savedUser, CurrentUser);
            }
            else
            {
                request.GeneralInformation.Roles = new List<CatalogValue>();
            }

            // The quota is assigned by the id from the request, which was checked non-null above.
            _userQuotasRepository.SetUserQuota(request.DataStorageQuota.Id, savedUser.Id);

            // Each position is written with the new user's id. The echoed request gets an empty
            // list when none were sent.
            if (request.GeneralInformation.Positions.FastAny())
            {
                _userPositionsService.UpdatePositions(request.GeneralInformation.Positions.Select(x => new UserPositionItem
                    {Id = x.Id, Position = x.Position, UserId = savedUser.Id, ParentUserId = x.ParentUserId}),
                    savedUser.Id);
            }
            else
            {
                request.GeneralInformation.Positions = new List<PositionInfoModel>();
            }

            // A positive AvatarId names a file uploaded earlier. It is read from storage, passed
            // through UploadAvatarInternal, and then its file record and stored blob are both
            // deleted. The upload result is not checked here.
            if (request.AvatarId.HasValue)
            {
                if (request.AvatarId.Value > 0)
                {
                    var fileEntity = _fileRepository.Get(request.AvatarId.Value);
                    var stream = _persistFileStorageService.GetStream(fileEntity.ExternalId, FileStorageConsts.DocDefault);
                    _logger.LogInformation($"Upload avatar. Strem Length {stream.Length}");

                    UploadAvatarInternal(savedUser.ContactId.Value, savedUser.Id, fileEntity.Name, fileEntity.MimeType,
                        fileEntity.Size, stream);
                    _fileRepository.Delete(request.AvatarId.Value);
                    _persistFileStorageService.Delete(fileEntity.ExternalId);
                }
            }

            // Only the first linked email, if any, is saved for the new user.
            var email = request.LinkedEmails?.FirstOrDefault();

            if (email != null)
            {
                email.UserId = savedUser.Id;

                // The email server is passed as a reference carrying only its id.
                var model = new UserEmail()
                {
                    UserId = savedUser.Id,
                    Email = email.Email,
                    Password = email.Password,
                    EmailServer = email.EmailServer == null ? null : new EmailServer()
                    {
                        Id = email.EmailServer.Id,
                    }
                };

                _emailService.SaveExists(model, CurrentUser, true);
            }

            // The request is echoed back with the new user's id, so the client learns the id it
            // was assigned.
            request.UserId = savedUser.Id;

            return Ok(request);
        }

        /// <summary>
        /// Update profile
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="400">error</response>
        /// <returns>action result</returns>
        [HttpPost]
        [Authorize]
        [Route("Update")]
        public IActionResult UpdateProfile([FromBody] ProfileUser request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // An address that is non-empty but that ParseEmail reduces to empty is rejected by
            // throwing, not by a 400 result.
            if (!string.IsNullOrEmpty(request.Email)
                && string.IsNullOrEmpty(request.Email.ParseEmail())
                && !string.IsNullOrEmpty(request.Email))
            {
                throw new Exception("Email not valid");
            }

            var user = CurrentUser;
            // The caller's device is kept when they edit their own profile. It is cleared when an
            // admin edits someone else.
            var device = CurrentIdentity.Device;
            // When the caller is not an admin, a differing request.Id is ignored and the caller's
            // own profile is updated.
            if (request.Id > 0 && user.Id != request.Id)
            {
                if (user.IsAdmin())
                {
                    device = null;
                    user = _userManager.Get(request.Id);
                    // Admins may only edit users of their own customer; any other target gets 406.
                    if (user.CustomerId != CurrentUser.CustomerId)
                    {
                        return StatusCode(406);
                    }
                }
            }

            var newProfile = MapUpdateProfile(request);
            var message = new UpdateProfileData
            {
                NewProfile = newProfile,
                User = user,
                Device = device,
                UrlServerName = GetServerUrl(),
                IsCheckPassword = true
            };

            // When the update fails, roles are left alone and no message is published.
            if (!_userManager.UpdateProfile(message))
            {
                return BadRequest();
            }

            // Null Roles means the roles stay unchanged. Otherwise the response Roles are replaced
            // by the id and name pairs that UpdateRoles returns.
            if (request.Roles != null)
            {
                var roles = _roleService.UpdateRoles(request.Roles.Select(x => x.Id), user, CurrentUser);
                request.Roles = roles.Select(x => new CatalogValue
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
            }


            // The message is published only after the update above succeeded.
            _rabbitMqService.Publish(new UpdateProfileMessage {NewProfile = newProfile, User = user});

            return Ok(request);
        }

        /// <summary>
        /// get current profile service url
        /// </summary>
        private string GetServerUrl()
        {
            // The configured ApiUrl setting is used when present. Otherwise the default is the
            // current request host in its URI form, such as host:port.
            return _messageSettingsService.GetDefault(
                MessageKeys.ApiUrl,
                Request.Host.ToUriComponent());
        }

        private UpdateProfileRequest MapUpdateProfile(ProfileUser user)
        {
            // Copies the editable fields. Roles are reduced to their ids and stay null when none
            // were sent.
            var newProfile = new UpdateProfileRequest
            {
                FirstName = user.FirstName,
                Surname = user.Surname,
                MiddleName = user.MiddleName,
                Email = user.Email,
                Position = user.Position,
                Name = user.Name,
                BirthDate = user.BirthDate,
                Roles = user?.Roles?.Select(x => x.Id).ToList()
            };

            // The city is reduced to its id, and is null when no city was given.
            newProfile.CityId = user.City?.Id;
            newProfile.Profile = user.Profile;
            return newProfile;
        }

        /// <summary>
        /// This action has no Authorize attribute. It accepts either an authenticated caller or,
        /// without one, a valid token passed in secure, and answers 401 when neither applies.
        /// </summary>
        [Route("GetAvatar")]
        [HttpGet]
        public IActionResult GetAvatar([FromQuery] long id, AvatarType type = AvatarType.User, int numPhoto = 0, string secure = null)
        {
            var user = CurrentUser;
            if (user == null && string.IsNullOrEmpty(secure))
            {
                throw new ApiException(Consts.ApiStatusCode.Status401Unauthorized);
            }

            if (user == null && !string.IsNullOrEmpty(secure))
            {
                if (_authTokenService.GetValidToken(secure) == null)
                {
                    throw new ApiException(Consts.ApiStatusCode.Status401Unauthorized, "Token invalid");
                }
            }

            var data = _avatarManager.GetAvatar(id, type, numPhoto);

            var resultMessage = new HttpResponseMessage();

            // A missing avatar record triggers ResetAvatar for the requested id and type before
            // the 404 response.
            if (data?.Avatar == null)
            {
                _logger.LogWarning($"Record not found for avatar {id}; userId:{user?.Id}");

                ResetAvatar(id, type);
                return NotFound($"Not found Id:{id}");
            }

            var stream = data?.Stream;

            // A record whose stream is missing gets a 404 but no reset.
            if (stream == null)
            {
                _logger.LogWarning($"Stream not found for avatar {id}; userId:{user?.Id}");
                return NotFound($"Stream not found {id}");
            }

            var avatar = data.Avatar;

            resultMessage.StatusCode = HttpStatusCode.OK;
            resultMessage.Content = new StreamContent(stream);

            resultMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(avatar.MimeType);

            resultMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = avatar.FileName
            };

            // The stream is returned with the stored MIME type.
            return File(stream, avatar.MimeType);
        }

        /// <summary>
        /// Called when GetAvatar finds no avatar record. It looks up the owning user and calls
        /// UpdateAvatar on them. Avatar types other than Contact and User do nothing.
        /// </summary>
        private void ResetAvatar(long id, AvatarType type)
        {
            User user = null;
            switch (type)
            {
                    case AvatarType.Contact:
                    {
                        // For a contact id the first matching user is taken. When there is none,
                        // nothing is changed.
                        user = _userService.GetByContactIds(new List<long>() {id}, false).FirstOrDefault();
                        if(user == null)
                        {
                            return;
                        }
                        _userService.UpdateAvatar(user);

                        break;
                    }

                    case AvatarType.User:
                    {
                        user = _userService.Get(id);

                        // For a user id, UpdateAvatar runs only when the user exists and HasAvatar
                        // is set.
                        if (user != null && user.HasAvatar)
                        {
                            _userService.UpdateAvatar(user);
                        }

                        break;
                    }
            }
        }

        [HttpGet]
        [Authorize]
        [Route("ConfirmEmail")]
        public IActionResult ConfirmEmail(string code)
        {
            // Confirmation gets the same server URL as the other actions, so that the manager
            // receives the configured API address.
            return Ok(_userManager.ConfirmEmail(code, GetServerUrl()));
        }

        /// <summary>
        /// Получить данные пользователя
        /// </summary>
        /// <response code="200">success</response>
        /// <response code="204">not found</response>
        /// <response code="400">error</response>
        [HttpPost]
        [Authorize]
        [Route("Users")]
        public IActionResult GetUsers([FromBody] GetProfileUsersRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            
            var user = CurrentUser;
            
            // Any ServerUrl sent by the client is overwritten with the server's own URL before the
            // service call.
            request.ServerUrl = GetServerUrl();
            var profileUsersResponse = _profileService.GetProfileUsersResponse(request, user);
            
            return Ok(profileUsersResponse);
        }

        [Route("SafeDeleteUsers")]
        [HttpPost]
        [Authorize]
        public IActionResult SafeDeleteUsers([FromBody] SafeDeleteUsersRequest request)
        {
            if (request == null)
            {
                // A null body raises ApiException 400 with code 51012 rather than returning a
                // result.
                throw new ApiException(Consts.ApiStatusCode.Status400BadRequest, 51012, "EmptyParameter");
            }

            // The rights check covers both the users being deleted and their transfer targets,
            // without duplicates. For example, users {5 to [7]} and {6, no transfer} give ids [5,
            // 7, 6].
            var ids = request.Users.Select(x => x.UserId).ToList();
            ids.AddRange(request.Users.Where(x => x.TransferUserId != null).SelectMany(x => x.TransferUserId));

            ids = ids.Distinct().ToList();

            var users = _userService.GetByIds(ids);
            var currentUser = CurrentUser;
            // The caller must be admin of every involved user's customer. One failure rejects the
            // whole batch with code 51006.
            if (users.Any(x => !_customersService.IsAdmin(currentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(Consts.ApiStatusCode.Status406NotAcceptable, 51006, "NoRights");
            }

            // Only the deleted users, not the transfer targets, are checked further: a super admin
            // gets code 51025 and the caller themself gets 51026.
            var deleteIds = request.Users.Select(x => x.UserId).ToList();
            var deleteUsers = users.Where(x => deleteIds.Contains(x.Id)).ToList();

            if (deleteUsers.Any(x => x.IsSuperAdmin()))
            {
                throw new ApiException(Consts.ApiStatusCode.Status406NotAcceptable, 51025, "NoRights");
            }

            if (deleteUsers.Any(x => x.Id == currentUser.Id))
            {
                throw new ApiException(Consts.ApiStatusCode.Status406NotAcceptable, 51026, "NoRights");
            }
            
            var taskIds = new List<long>();
            if (request.Users.FastAny())
            {
                foreach (var safeDeleteOptionse in request.Users)
                {
                    // Each user also needs HasAccessUserDelete. Users who fail it are skipped
                    // without an error and simply get no task id.
                    if (_customersService.HasAccessUserDelete(currentUser, safeDeleteOptionse.UserId))
                    {
                        var task = _taskRepository.Save(new UserTask
                        {
                            UserId = safeDeleteOptionse.UserId,
                            Type = UserTaskType.DeleteUser
                        });

                        taskIds.Add(task.Id);

                        // Only the first transfer id is sent, or null when there is none.
                        _bus.Publish(new DeleteMoveDirectoryMessage
                        {
                            Task = task,
                            DeleteUserId = safeDeleteOptionse.UserId,
                            TransferUserId = safeDeleteOptionse.TransferUserId.FastAny()
                                ? safeDeleteOptionse.TransferUserId.First()
                                : null,
                            UserId = currentUser.Id,
                            Context = Request.GetApiContext()
                        });
                    }
                }
            }

            // The task ids are meant to be passed back to SafeDeleteUsersStatus.
            return Ok(new SafeDeleteUsersResponse
            {
                TaskIds = taskIds
            });
        }
        
        [Route("SafeDeleteUsersStatus")]
        [HttpPost]
        [Authorize]
        public IActionResult SafeDeleteUsersStatus([FromBody] SafeDeleteUsersResponse request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }

            var result = new List<DeleteStatus>();
            if (request.TaskIds.FastAny())
            {
                foreach (var taskId in request.TaskIds)
                {
                    // Each task is loaded by id, and its status is mapped to the coarser
                    // SafeUserOperationStatus.
                    var task = _taskRepository.Get(taskId);
                    result.Add(new DeleteStatus
                    {
                        Status = MapSafeDeleteUsersStatus(task.Status),
                        UserId = task.UserId
                    });
                }
            }

            return Ok(new SafeDeleteUsersStatusResponse
            {
                Results = result
            });
        }

        [Route("Filters")]
        [HttpPost]
        [Authorize]
        public IActionResult GetFilters([FromBody] FilterRequestCondition request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            var user = CurrentUser;
            if (!user.IsAdmin())
            {
                return StatusCode(406);
            }

            var result = new ProfileFiltersResponse();
            // Super admins pass an empty customer list. Other admins pass the ids of the customers
            // returned by SuccessCustomers for their roles.
            var customerIds = user.IsSuperAdmin() ? new List<int>() : _customersService.SuccessCustomers(user.Roles).Select(x => (int) x).ToList();
            // Paging (Count, Offset) and the Query text apply only to the roles, customer,
            // position, supervisor and quota filters. A filter type not listed here returns an
            // empty response.
            switch (request.Type)
            {
                case FilterType.Roles:
                {
                    result.FilterItems = _userFiltersService.GetRolesFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _userFiltersService.GetRolesFilterCount(customerIds, request.Query);

                    break;
                }
                case FilterType.UserStatus:
                {
                    result.FilterItems = _userFiltersService.GetUserStatusFilter(customerIds).ToList();
                    // The user status total is the fixed number 2, not a count from the service.
                    result.TotalCount = 2;
                    break;
                }
                case FilterType.Customer:
                {
                    result.FilterItems = _userFiltersService.GetCustomerFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _userFiltersService.GetCustomerFilterCount(customerIds, request.Query);
                    break;
                }
                case FilterType.Position:
                {
                    result.FilterItems = _userFiltersService.GetPositionFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _userFiltersService.GetPositionFilterCount(customerIds, request.Query);
                    break;
                }
                case FilterType.Supervisor:
                {
                    result.FilterItems = _userFiltersService.GetSupervisorFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    result.TotalCount = _userFiltersService.GetSupervisorFilterCount(customerIds, request.Query);
                    break;
                }
                case FilterType.RoleType:
                {
                    // The role type, user type and email status filters leave TotalCount unset.
                    result.FilterItems = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
                    break;
                }
                case FilterType.UserType:
                {
                    result.FilterItems = _userFiltersService.GetUserTypeFilter(customerIds).ToList();
                    break;
                }
                case FilterType.EmailStatus:
                {
                    result.FilterItems = _userFiltersService.GetEmailStatusFilter(customerIds).ToList();
                    break;
                }
                case FilterType.Quota:
                {
                    result.FilterItems = _userFiltersService.GetQuotaFilter(customerIds, request.Count, request.Offset, request.Query).ToList();
                    // This count method takes the query first and the customer ids second, the
                    // reverse of the other count calls.
                    result.TotalCount = _userFiltersService.GetQuotaFilterCount(request.Query, customerIds);

                    break;
                }
            }

            return Ok(result);
        }

        [Route("DefaultUserFilters")]
        [HttpGet]
        [Authorize]
        public IActionResult GetDefaultFilters([FromQuery] int count)
        {
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }
            
            // Ten filters are built in parallel tasks that all add to this bag, so the order of
            // DefaultFilters in the response is not fixed.
            var filters = new ConcurrentBag<DefaultUserFilter>();
            var customerIds = CurrentUser.IsSuperAdmin() ? new List<int>() : _customersService.SuccessCustomers(CurrentUser.Roles).Select(x => (int)x).ToList();

            // The request thread blocks until every task finishes. An exception in any task is
            // rethrown by WaitAll as an AggregateException.
            Task.WaitAll(new List<Task>
            {
                Task.Factory.StartNew(() =>
                {
                    var roleFilter = new DefaultUserFilter();
                    roleFilter.Type = FilterType.Roles;
                    roleFilter.Items = _userFiltersService.GetRolesFilter(customerIds, count).ToList();
                    roleFilter.TotalCount = _userFiltersService.GetRolesFilterCount(customerIds);
                    
                    filters.Add(roleFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var statusFilter = new DefaultUserFilter();
                    statusFilter.Type = FilterType.UserStatus;
                    statusFilter.Items = _userFiltersService.GetUserStatusFilter(customerIds).ToList();
                    // Status uses the fixed total 2, gender the fixed total 3, user type its item
                    // count, and email status leaves the total unset.
                    statusFilter.TotalCount = 2;

                    filters.Add(statusFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var customerFilter = new DefaultUserFilter();
                    customerFilter.Type = FilterType.Customer;
                    customerFilter.Items = _userFiltersService.GetCustomerFilter(customerIds, count).ToList();
                    customerFilter.TotalCount = _userFiltersService.GetCustomerFilterCount(customerIds);

                    filters.Add(customerFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var positionFilter = new DefaultUserFilter();
                    positionFilter.Type = FilterType.Position;
                    positionFilter.Items = _userFiltersService.GetPositionFilter(customerIds, count).ToList();
                    positionFilter.TotalCount = _userFiltersService.GetPositionFilterCount(customerIds);

                    filters.Add(positionFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var supervisorFilter = new DefaultUserFilter();
                    supervisorFilter.Type = FilterType.Supervisor;
                    supervisorFilter.Items = _userFiltersService.GetSupervisorFilter(customerIds, count).ToList();
                    supervisorFilter.TotalCount = _userFiltersService.GetSupervisorFilterCount(customerIds);

                    filters.Add(supervisorFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var roleTypeFilter = new DefaultUserFilter();
                    roleTypeFilter.Type = FilterType.RoleType;
                    roleTypeFilter.Items = _roleFiltersService.GetRoleTypeFilter(customerIds, true).ToList();
                    roleTypeFilter.TotalCount = _roleFiltersService.GetRoleTypeFilterCount();

                    filters.Add(roleTypeFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var userTypeFilter = new DefaultUserFilter();
                    userTypeFilter.Type = FilterType.UserType;
                    userTypeFilter.Items = _userFiltersService.GetUserTypeFilter(customerIds).ToList();
                    userTypeFilter.TotalCount = userTypeFilter.Items.Count;

                    filters.Add(userTypeFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var genderFilter = new DefaultUserFilter();
                    genderFilter.Type = FilterType.Gender;
                    genderFilter.Items = _userFiltersService.GetGenderFilter(customerIds).ToList();
                    genderFilter.TotalCount = 3;

                    filters.Add(genderFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var emailStatusFilter = new DefaultUserFilter();
                    emailStatusFilter.Type = FilterType.EmailStatus;
                    emailStatusFilter.Items = _userFiltersService.GetEmailStatusFilter(customerIds).ToList();                   

                    filters.Add(emailStatusFilter);
                }),
                Task.Factory.StartNew(() =>
                {
                    var quotaFilter = new DefaultUserFilter();
                    quotaFilter.Type = FilterType.Quota;
                    quotaFilter.Items = _userFiltersService.GetQuotaFilter(customerIds, count).ToList();
                    quotaFilter.TotalCount = _userFiltersService.GetQuotaFilterCount(customerIds: customerIds);

                    filters.Add(quotaFilter);
                })
            
            }.ToArray());
            
            return Ok(new DefaultUserFiltersResponse
            {
                DefaultFilters = filters.ToList()
            });
        }

        /// <summary>
        /// Only Error and Success have direct counterparts. Every other task status, Created
        /// included, is reported as None.
        /// </summary>
        private SafeUserOperationStatus MapSafeDeleteUsersStatus(UserTaskStatus status)
        {
            switch (status)
            {
                case UserTaskStatus.Error: return SafeUserOperationStatus.Error;
                case UserTaskStatus.Success: return SafeUserOperationStatus.Success;
                default: return SafeUserOperationStatus.None;
            }
        }
    }

}
