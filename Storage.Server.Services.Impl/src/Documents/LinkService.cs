/*
 * Creates, resolves, maps and revokes shareable links to documents, files, mail attachments,
 * directories, projects, customers and user avatars. CreateLink validates the request and runs the
 * per-entity rights check in CheckLinkRightsResult, which also fills in the entity name and MIME
 * type and may rewrite the link's UserId, Version and AccessType. It then saves the link, builds
 * its URLs and encrypted access token in GetMapLink, marks the target as shared, and publishes a
 * CreateLinkMessage on the bus. GetEditResponse issues a short-lived companion link for opening a
 * document, after prohibiting-policy checks, and returns user, link and entity data with a JWT
 * payload. The GetLink overloads resolve a uid, falling back to a "uid_version" form, while Delete
 * revokes a link and recomputes share flags.
 */
namespace Storage.Server.Services.Impl.Documents
{
    using Autofac.Features.Metadata;
    using Bsa.Msa.RabbitMq.Core.Interfaces;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Storage.Server.Common;
    using Storage.Server.Common.Consts;
    using Storage.Server.Common.Exceptions;
    using Storage.Server.Common.Extensions;
    using Storage.Server.Contracts;
    using Storage.Server.Contracts.Entities;
    using Storage.Server.Contracts.Files;
    using Storage.Server.Contracts.Helpers;
    using Storage.Server.Contracts.Messages;
    using Storage.Server.Contracts.Models;
    using Storage.Server.Contracts.Projects;
    using Storage.Server.Dal.Files;
    using Storage.Server.Dal.Files.Entities;
    using Storage.Server.Dal.Reads;
    using Storage.Server.Services.AccessRights;
    using Storage.Server.Services.Auth;
    using Storage.Server.Services.Customers;
    using Storage.Server.Services.Documents;
    using Storage.Server.Services.Documents.Entities;
    using Storage.Server.Services.Emails;
    using Storage.Server.Services.Impl.Projects;
    using Storage.Server.Services.Projects;
    using Storage.Server.Services.Users;
    using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
    using Storage.Server.Dal.ProhibitingPolicies.Services;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public sealed class LinkService : ILinkService
    {
        private readonly IDirectoryService _directoryService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IAdminService _adminService;
        private readonly IDocumentService _documentService;
        private readonly IJwtManager _jwtManager;
        private readonly ILicenseService _licenseService;
        private readonly IProjectAccessRightService _projectAccessRightService;
        private readonly IUserService _userService;
        private readonly IFileRepository _fileRepository;
        private readonly ICustomersService _customersService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICsCryptoStorageService _cryptoStorageService;
        private readonly IUserReadRepository _userReadRepository;
        
        private readonly IEmailMessageAttachmentsService _emailMessageAttachmentsService;
        private readonly IProhibitingPolicyCheckAccessService _prohibitingPolicyCheckAccessService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Starts true and is set false once, in the constructor, when the LockExternalLink setting
        /// has any value; CreateLink then rejects links with Unlimited lifetime. Because it is
        /// readonly, a setting changed later is only seen by instances constructed afterwards.
        /// </summary>
        private readonly bool _canGenerateUnlimite = true;

        public LinkService(
            IMessageSettingsService messageSettingsService,
            ILinkItemRepository linkItemRepository,
            IDocumentRepository documentRepository,
            IAdminService adminService,
            IDocumentService documentService,
            IJwtManager jwtManager,
            ILicenseService licenseService,
            IProjectService projectService,
            IProjectAccessRightService projectAccessRightService,
            IUserService userService,
            IFileRepository fileRepository,
            ICustomersService customersService,
            ISingleRmqBus singleRmqBus,
            ICsCryptoStorageService cryptoStorageService,
            IUserReadRepository userReadRepository,
            ILoggerFactory loggerFactory,
            IEmailMessageAttachmentsService emailMessageAttachmentsService,
            IDirectoryService directoryService,
            IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService)
        {
            _logger = loggerFactory.CreateLogger<LinkService>();
            _messageSettingsService = messageSettingsService;
            _linkItemRepository = linkItemRepository;
            _documentRepository = documentRepository;
            _adminService = adminService;
            _documentService = documentService;
            _jwtManager = jwtManager;
            _licenseService = licenseService;
            _projectAccessRightService = projectAccessRightService;
            _userService = userService;
            _fileRepository = fileRepository;
            _customersService = customersService;
            _singleRmqBus = singleRmqBus;
            _cryptoStorageService = cryptoStorageService;
            _userReadRepository = userReadRepository;
            
            _emailMessageAttachmentsService = emailMessageAttachmentsService;
            _directoryService = directoryService;
            _prohibitingPolicyCheckAccessService = prohibitingPolicyCheckAccessService;

            // Only a non-null result matters here; the setting's actual value is never inspected.
            var lockGenKey = _messageSettingsService.GetDefault(MessageKeys.LockExternalLink);

            if (lockGenKey != null)
            {
                _canGenerateUnlimite = false;
            }
        }

        /// <summary>
        /// Runs the same rights check as CreateLink before saving, and discards the result. The
        /// check matters for its exceptions and for what it writes onto the link (UserId, Version,
        /// AccessType). Unlike CreateLink, this path does not check EntityId or the unlimited-link
        /// lock, sets no share flags and publishes no message.
        /// </summary>
        public LinkItem Save(LinkItem link, User user)
        {
            ArgumentNullException.ThrowIfNull(link);

            _ = CheckLinkRightsResult(link, user, null);
            var result = _linkItemRepository.Save(link);
            return result;
        }

        public LinkDataModel CreateLink(LinkItem link, User user, LinkItem contextLink = null, ApiContext context = null)
        {
            ArgumentNullException.ThrowIfNull(link);

            // Every entity type is addressed by a positive id, so zero or a negative id is
            // rejected before any repository is touched.
            if (link.EntityId <= 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Id can not be less that 1");
            }

            if (!_canGenerateUnlimite && link.LifeTime == LinkLifeTimeType.Unlimited)
            {
                throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "Locked generate external link");
            }

            // A missing version defaults to the entity id. For documents GenerateDocumentLink
            // treats a version equal to EntityId as "not chosen" and replaces it with the
            // document's FileId. Example: EntityId 42, Version 0 becomes 42 here, then FileId 900
            // there, and GetMapLink later builds the uid "abc_900".
            if (link.Version == 0)
            {
                link.Version = link.EntityId;
            }

            // Must run before saving, because it can change link.UserId, link.Version and
            // link.AccessType, and those values need to be stored. It also throws on missing
            // rights, so nothing is persisted for a rejected request.
            var chkLnkResult = CheckLinkRightsResult(link, user, contextLink);

            LinkItem linkDb = _linkItemRepository.Save(link);

            // The version computed above is copied onto the stored item so GetMapLink builds the
            // uid suffix from it. Id and Uid are copied back onto the caller's link so the JWT
            // payload and the published message refer to the saved record.
            linkDb.Version = link.Version;
            link.Id = linkDb.Id;
            link.Uid = linkDb.Uid;
            var resultDataModel = GetMapLink(linkDb);

            // Only document, file and attachment links get a JWT and payload. An unlimited
            // document link marks the document as shared, and any directory link marks the
            // directory as shared whatever its lifetime. Avatar, project and customer links get
            // only the URL model.
            switch (link.EntityType)
            {
                case EntityTypes.Document:
                case EntityTypes.File:
                case EntityTypes.Attachment:
                    var urlDescriptor = _jwtManager.GetPayload(chkLnkResult.Name, chkLnkResult.MimeType, link, user, resultDataModel);
                    resultDataModel.Jwt = urlDescriptor.Item1;
                    resultDataModel.Payload = urlDescriptor.Item2;
                    if (link.EntityType == EntityTypes.Document && link.LifeTime == LinkLifeTimeType.Unlimited)
                    {
                        _documentRepository.UpdateShare(new List<long> { link.EntityId }, true);
                    }
                    break;
                case EntityTypes.Directory:
                    _directoryService.SetHasShare(new List<long> { link.EntityId }, true);
                    break;
            }

            // Published after persistence and mapping, so consumers receive the saved Id and Uid
            // and the final URLs.
            _singleRmqBus.Publish(new CreateLinkMessage
            {
                Link = link,
                ContextLink = contextLink,
                LinkDataModel = resultDataModel,
                Name = chkLnkResult.Name,
                Context = context,
                User = user
            });

            return resultDataModel;
        }

        /// <summary>
        /// Проверяет сушествует ли связанный (по entityId) ресурс и имеет ли пользователь права на ссылку.
        /// У ссылки может сменится владелец и если у него нет прав только сслка перестает работать.
        /// </summary>
        /// <param name="link">Ссылка.</param>
        private LinkCheckResult CheckLinkRightsResult(LinkItem link, User user, LinkItem contextLink)
        {
            // Name and MimeType start as empty strings for entity types that do not set them. For
            // directories the name can still end up null when GetDirectory returns nothing.
            var result = new LinkCheckResult { Name = string.Empty, MimeType = string.Empty};

            // Whenever a user is given, the link is attributed to that user. The ProjectDocument
            // branch later overrides this with the project owner. A document link checked without
            // a user keeps whatever UserId it arrived with.
            if (user != null)
            {
                link.UserId = user.Id;
            }

            switch (link.EntityType)
            {
                // A user may link their own avatar. For anyone else's avatar, that user must exist
                // and the requester must be an admin of its customer. Example: user 7 linking
                // avatar 7 passes; user 7 linking 12 needs user 12 to exist and IsAdmin(user 7,
                // user 12's customer). The name used is always the requester's.
                case EntityTypes.UserAvatar:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User not found");
                    }

                    result.Name = user.Name;

                    var avatar = _userService.Get(link.EntityId);
                    if (user.Id != link.EntityId &&
                            (avatar == null || !_adminService.IsAdmin(user, avatar.CustomerId)))
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, $"User does not have access rights to userId: {link.EntityId}");
                    }
                    break;
                case EntityTypes.Attachment:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User not found");
                    }

                    // A null result means the attachment is missing or not reachable by this user,
                    // and both cases are reported as an access error.
                    var attachment = _emailMessageAttachmentsService.GetMessageAttachment(link.EntityId, user, false);
                    if (attachment == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, $"User does not have access right to entity {link.EntityId}");
                    }

                    result.Name = attachment.FileName;
                    result.MimeType = attachment.MimeType;
                    break;
                case EntityTypes.File:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User not found");
                    }

                    // Only the file's owner may share it. A missing file gives the same error as
                    // someone else's file.
                    var file = _fileRepository.Get(link.EntityId);
                    if (file == null || file.OwnerId != user.Id)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, $"User does not have access right to entity {link.EntityId}");
                    }

                    result.Name = file.Name;
                    result.MimeType = file.MimeType;
                    break;
                // The only branch that accepts a null user. GenerateDocumentLink decides what to
                // check, based on the context link and the user.
                case EntityTypes.Document:
                    var document = GenerateDocumentLink(link, user, contextLink);
                    result.MimeType = document.MimeType;
                    result.Name = document.Name;
                    break;
                case EntityTypes.ProjectDocument:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User can not be null or empty");
                    }

                    // HasRights returns the project or null. The link is then attributed to the
                    // project owner, not to the requester, so UserId here differs from the other
                    // branches.
                    var project = _projectAccessRightService.HasRights(user, link.EntityId, AccessType.ShareManage);
                    if (project == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, $"Project not found {link.EntityId}");
                    }

                    result.Name = project.Name;
                    link.UserId = project.OwnerId;
                    break;
                case EntityTypes.Customer:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User can not be null or empty");
                    }
                    // The entity id is narrowed to int for the customer lookup. A missing customer
                    // gives NotFound, and a customer the user does not administer gives a security
                    // error.
                    var customer = _customersService.GetById((int)link.EntityId);
                    if (customer == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Customer not found by id {link.EntityId}");
                    }

                    if (!_customersService.IsAdmin(user, customer.Id))
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, $"Customer not found {link.EntityId}");
                    }
                    result.Name = customer.Title;
                    break;
                case EntityTypes.Directory:
                    if (user == null)
                    {
                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "User not found");
                    }

                    // The return value of CheckRightsToDirectory, if any, is not inspected here,
                    // so any rejection has to come from that call itself.
                    _directoryService.CheckRightsToDirectory(link.EntityId, user, AccessType.Read);
                    result.Name = _directoryService.GetDirectory(link.EntityId)?.Name;
                    break;
                // Every entity type not listed above, including Project, is rejected with an
                // ArgumentException.
                default:
                    throw new ArgumentException();
            }

            return result;
        }

        /// <summary>
        /// Validates a document link, returns the short document record, and adjusts the link:
        /// Version may become the FileId, and AccessType is cleared for other users' mail messages.
        /// </summary>
        private DocumentInfo GenerateDocumentLink(LinkItem link, User user, LinkItem contextLink)
        {
            var linkAccessType = link.AccessType;
            // Unlimited and Protected links are checked against ShareManage instead of the
            // requested access type. This adjusted value is used only in the branch without a
            // context link; the directory-context branch checks link.AccessType as given.
            if (link.LifeTime == LinkLifeTimeType.Unlimited || link.LifeTime == LinkLifeTimeType.Protected)
            {
                linkAccessType = AccessType.ShareManage;
            }

            // The read mark for a single-call link is written before the document is loaded or any
            // right is checked, so it is recorded even if a later step throws.
            if (user != null && link.LifeTime == LinkLifeTimeType.SingleCall)
            {
                //Отмечем ссылку как просмотренную пользователем
                _userReadRepository.Add(link.EntityId, user.Id, link.EntityType);
            }

            var document = _documentRepository.GetShort(new List<long> { link.EntityId }).FirstOrDefault();

            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {link.EntityId}");
            }

            //вебвиджет-ссылка на документ не имеет контекста (contextLink)
            if (contextLink != null)
            {
                // With a context link, access comes from that link: a document context must be
                // this same document, and a directory context must grant the requested access on
                // the document's directory. Context links of any other entity type add no
                // restriction in this switch.
                switch (contextLink.EntityType)
                {
                    case EntityTypes.Document:
                        if (contextLink.EntityId == link.EntityId)
                        {
                            break;
                        }

                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid,
                            $"User does not have access right to entity {link.EntityId}");
                    case EntityTypes.Directory:
                        if (_directoryService.HasRightToDirectory(contextLink, document.DirectoryId, link.AccessType))
                        {
                            break;
                        }

                        throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid,
                                               $"User does not have access right to entity {link.EntityId}");
                }
            }
            else if (user != null)
            {
                var resultDocumentHasRights = _documentService.HasRightsToDocuments(
                    user,
                    linkAccessType,
                    new List<DocumentInfo> { document });
                if (!resultDocumentHasRights.FastAny())
                {
                    throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid,
                        $"Uid {link.Uid} does not have access right to share document");
                }
            }

            // A version of 0, or one equal to the entity id (CreateLink's default), is replaced by
            // the document's current FileId. Any other explicit version is kept.
            if (link.Version == 0 || link.Version == link.EntityId)
            {
                link.Version = document.FileId;
            }

            // A link to a mail message made by anyone but its owner, including an anonymous
            // caller, carries no access type.
            if (document.Type == DocumentType.MailMessage)
            {
                if (document.OwnerId != user?.Id)
                {
                    link.AccessType = AccessType.None;
                }
            }

            return document;
        }

        /// <summary>
        /// Reverses the secure token built in GetMapLink: decrypts it and deserializes the JSON
        /// into EncryptAccessInfo. Null, empty or five-character-or-shorter input returns null
        /// without decrypting. A blank decrypted string also returns null. Any decryption or JSON
        /// failure is logged with the input and any decrypted text, and returns null.
        /// </summary>
        public EncryptAccessInfo GetEncryptAccessInfo(string userId)
        {
            string json = null;
            if (!string.IsNullOrEmpty(userId) && userId.Length > 5)
            {
                try
                {
                    json = _cryptoStorageService.Decrypt(userId);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        return JsonConvert.DeserializeObject<EncryptAccessInfo>(json);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "userId:{UserId};json:{Json};{EMessage}", userId, json, e.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Split on both '|' and ',', dropping empty entries. Array Contains compares ordinally, so
        /// only lower-case extensions with the leading dot match.
        /// </summary>
        private static readonly string[] _extList = ".docm|.dotx|.dotm|.dot|.doc|.odt|.fodt|.ott|.xlsm|.xlsb|.xltx|.xltm|.xlt|.xls|.ods|.fods|.ots|.pptm|.ppt|.ppsx|.ppsm|.pps|.potx|.potm|.pot|.odp|.fodp|.otp|.rtf|.mht|.html|.htm|.xml|.epub|.fb2".Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();

        /// <summary>
        /// Decides from the extension whether a document's format counts as indexable;
        /// GetEditResponse uses this to choose the temp link's lifetime. A null extension gives
        /// false before the file name is even considered.
        /// </summary>
        private static bool CanIndexing(string extension, string fileName)
        {
            if (extension == null)
            {
                return false;
            }

            // Matching is case-sensitive, so ".DOCX" misses the switch and the list and goes to
            // the file-name fallback.
            switch (extension)
            {
                case ".docx":
                case ".xlsx":
                case ".pptx":
                case ".pdf":
                case ".odt":
                case ".ods":
                case ".odp":
                case ".doc":
                case ".rtf":
                case ".csv":
                case ".xls":
                case ".ppt":
                case ".txt":
                    return true;
                default:
                    if (_extList.Contains(extension))
                    {
                        return true;
                    }

                    // Fallback when the MIME-derived extension is unknown: the extension is taken
                    // from the file name in lower case. Example: extension ".bin" with file name
                    // "Report.HTM" gives ".htm", which is in the list, so the result is true.
                    extension = Path.GetExtension(fileName).ToLowerInvariantLocal();
                    return _extList.Contains(extension);
            }
        }

        /// <summary>
        /// Throws unless the prohibiting policy allows reading this document. The customer is taken
        /// from the current user, or else from the document's owner. A resolved id below 1 skips
        /// the check. A null id does not compare as less than 1, so with neither a user nor an
        /// owner the policy is still queried, with CustomerId null. Exceptions from the policy
        /// service propagate.
        /// </summary>
        private void EnsureDocumentVisible(DocumentInfo doc, User currentUser, string clientIp)
        {
            // The owner is loaded whenever the document has one, even if the current user already
            // supplies the customer id.
            var owner = doc.OwnerId > 0 ? _userService.Get((long)doc.OwnerId) : default;
            var customerId = currentUser?.CustomerId ?? owner?.CustomerId;
            if (customerId < 1)
            {
                return;
            }

            // The explicit client IP wins, and the IP from the user's API context is the fallback.
            var getProtectedFileVisibilityAction = _prohibitingPolicyCheckAccessService.IsAccessActionAllowed(new CheckAccessActionRequest()
            {
                Module = Contracts.Chat.V2.Contacts.Modules.Disk,
                Action = (int)DirectoryChatActionType.ReadYourFile,
                EntityType = EntityTypes.Document,
                EntityIds = [doc.Id],
                User = currentUser,
                IsAnonymous = currentUser is null,
                CustomerId = customerId,
                Ip = clientIp ?? currentUser?.ApiContext?.Ip
            });

            if (getProtectedFileVisibilityAction)
            {
                return;
            }

            // The rejection depends on the caller: an anonymous caller gets Unauthorized, and a
            // signed-in user gets a security error. Both carry ErrorCodes.FileIsNotAvailable.
            if (currentUser is null)
            {
                throw new ApiException(ApiStatusCode.Unauthorized, ErrorCodes.FileIsNotAvailable, "Authorization required");
            }

            throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, ErrorCodes.FileIsNotAvailable, $"Document {doc.Id} is not available");
        }

        /// <summary>
        /// Asks the same policy service whether the ProtectFile action is allowed, building the
        /// request the same way as EnsureDocumentVisible. This method has no customer-id
        /// short-circuit. A failing policy call is logged as a warning and treated as "not
        /// allowed", so protection is off rather than the request failing.
        /// </summary>
        private bool IsDocumentProtectionAllowed(DocumentInfo doc, User currentUser, User owner, string clientIp)
        {
            try
            {
                return _prohibitingPolicyCheckAccessService.IsAccessActionAllowed(new CheckAccessActionRequest()
                {
                    Module = Contracts.Chat.V2.Contacts.Modules.Disk,
                    Action = (int)DirectoryChatActionType.ProtectFile,
                    EntityType = EntityTypes.Document,
                    EntityIds = [doc.Id],
                    User = currentUser,
                    IsAnonymous = currentUser is null,
                    CustomerId = currentUser?.CustomerId ?? owner?.CustomerId,
                    Ip = clientIp ?? currentUser?.ApiContext?.Ip
                });
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Document {DocumentId}: protection policy check failed, protection is disabled", doc.Id);
                return false;
            }
        }

        /// <summary>
        /// Builds everything needed to open a document through a link. It loads the document,
        /// enforces visibility, applies the license rule, saves a new short-lived link for the
        /// editor, then fills the request and calls the JWT manager. It mutates request.Link,
        /// request.DataModel and several request properties along the way.
        /// </summary>
        public EditDocumentResponse GetEditResponse(GetPayloadRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var id = request.Id;
            var link = request.Link;
            var user = request.User;
            var model = request.DataModel;
            DocumentInfo document = null;

            if (user != null)
            {
                // A signed-in user gets the document through GetUserReads for that user, and an
                // anonymous caller through GetDocuments. Both look up link.EntityId, while the
                // not-found message reports request.Id.
                document = _documentService.GetUserReads(user.Id, new List<long> { link.EntityId }).FirstOrDefault();
            }
            else
            {
                document = _documentService.GetDocuments(new List<long> { link.EntityId }).FirstOrDefault();
            }

            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
            }

            // Runs before the temp link is saved, so a denied request leaves no new link behind.
            EnsureDocumentVisible(document, user, request.ClientIp);

            // Without the WopiClient license, any access above None is removed from the incoming
            // link itself. The response reports the license state in IsValidLicense.
            var isLicenseExists = _licenseService.IsAvailable(LicenseModules.WopiClient);
            if (!isLicenseExists)
            {
                if (link.AccessType > AccessType.None)
                {
                    link.AccessType = AccessType.None;
                }
            }

            // Indexable formats get a Day link, which GetMapLink routes to the "/ds" action. Other
            // formats get OneHour, or SingleCall when the original link was single-call. Examples:
            // a .pdf gives Day; a non-indexable file on a single-call link gives SingleCall;
            // otherwise OneHour. The stored expiration is always four hours from now, whatever
            // lifetime is chosen.
            var canBroke = CanIndexing(FileMimeType.GetCurrentOrDefaultExtension(document.MimeType, document.Name), document.Name);
            var linkLifeTimeType = canBroke ? LinkLifeTimeType.Day : LinkLifeTimeType.OneHour;
            if (link.LifeTime == LinkLifeTimeType.SingleCall && !canBroke)
            {
                linkLifeTimeType = LinkLifeTimeType.SingleCall;
            }

            var linkNew = _linkItemRepository.Save(new LinkItem
            {
                AccessType = link.AccessType,
                EntityId = link.EntityId,
                EntityType = link.EntityType,
                LifeTime = linkLifeTimeType,
                Uid = Guid.NewGuid().ToString(),
                UserId = link.UserId,
                Version = link.Version,
                ExpirationDate = DateTime.UtcNow.AddHours(4),
            });

            // The caller's model keeps its other fields. Only TempUid and the two URLs are
            // switched to the new temp link, while the response's Link.Uid below stays that of the
            // original link.
            model.TempUid = linkNew.VersionUid;
            var linkDataModel = GetMapLink(linkNew);
            model.Url = linkDataModel.Url;
            model.InternalUrl = linkDataModel.InternalUrl;

            User owner = null;
            // OwnerId is nullable. When the viewer is the owner, the user object is reused instead
            // of being loaded again.
            if (document.OwnerId is > 0)
            {
                owner = document.OwnerId == user?.Id ? user : _userService.Get((long)document.OwnerId);
            }

            request.Document = document;
            request.Owner = owner;
            // The local directory is only resolved for signed-in users and stays unset for
            // anonymous callers.
            if (user is not null)
            {
                request.Directory = _directoryService.GetLocalDir(document.DirectoryId);
            }

            // Document, Owner, Directory and CanProtect must all be on the request before
            // GetPayload, which builds the JWT and payload from it.
            request.CanProtect = IsDocumentProtectionAllowed(document, user, owner, request.ClientIp);
            var urlDescriptor = _jwtManager.GetPayload(request);

            // The display name falls back to the "anonym.user" setting for anonymous callers, and
            // to the login when the contact has no first name.
            var owerFirstName = user?.Contact.FirstName;

            if (user == null)
            {
                owerFirstName = _messageSettingsService.GetDefault("anonym.user", "Аноним");
            }
            else if (string.IsNullOrEmpty(owerFirstName))
            {
                owerFirstName = user.Login;
            }

            var uid = link.VersionUid;

            // A document counts as in the trash when its directory exists and has type Trash. A
            // missing directory gives false.
            var document_dir = _directoryService.GetDirectory(document.DirectoryId);
            bool isTrash = document_dir != null && document_dir.Type == DirectoryType.Trash;

            return new EditDocumentResponse
            {
                User = new UserEditDocumentInfo
                {
                    Id = user?.Id,
                    FirstName = owerFirstName,
                    MiddleName = user?.Contact.MiddleName,
                    Surname = user?.Contact.Surname,
                    Name = user?.Name
                },
                Link = new LinkEditDocumentInfo
                {
                    AccessType = link.AccessType,
                    EntityType = link.EntityType,
                    LifeTime = link.LifeTime,
                    Uid = uid,
                    Jwt = urlDescriptor.Item1,
                    Payload = urlDescriptor.Item2,
                    IsValidLicense = isLicenseExists
                },
                Info = model,
                Entity = new LinkEditEntityInfo
                {
                    Id = document.Id,
                    Name = document.Name,
                    DirectoryId = document.DirectoryId,
                    OwnerId = document.OwnerId,
                    FileId = document.FileId,
                    MimeType = document.MimeType,
                    Type = document.Type,
                    Size = document.Size,
                    IsInTrash = isTrash,
                },
                Document = document
            };
        }

        /// <summary>
        /// Возвращает ссылку.
        /// </summary>
        /// <param name="uid">Уникальный идентификатор ссылки.</param>
        /// <returns>Ссылка.</returns>
        public LinkItem GetLink(string uid, AccessType? accessType = null)
        {
            uid = uid?.Trim();
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }

            var result = _linkItemRepository.GetLink(uid, accessType);
            if (result == null)
            {
                // Fallback parse: the digits after the last underscore become the version.
                // NumberStyles.None allows no sign or whitespace. Example: "abc_900" misses on the
                // first lookup, then "abc" is found and Version becomes 900. "_900" (underscore at
                // index 0), "abc_" and "abc_-1" all return null.
                var i = uid.LastIndexOf('_');
                if (i <= 0 || !long.TryParse(uid[(i + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long version))
                {
                    return null;
                }

                result = _linkItemRepository.GetLink(uid[..i], accessType);
                if (result == null)
                {
                    return null;
                }

                // The version is set only on the returned object; the stored link is not changed.
                result.Version = version;
            }

            return result;
        }

        /// <summary>
        /// Удаляет ссылки и проставляет признак "act" для документов.
        /// </summary>
        /// <param name="uid">Уникальный иденификатор.</param>
        /// <param name="user">Пользователь запрашивающий удаление ссылок.</param>
        public void Delete(string uid, User user)
        {
            var linkItem = _linkItemRepository.GetLink(uid);
            _linkItemRepository.DeleteLink(uid, user);

            if (linkItem != null)
            {
                var items = new List<long> { linkItem.EntityId };
                switch (linkItem.EntityType)
                {
                    case EntityTypes.Directory:
                        // Users with ShareManage on the directory also trigger the
                        // user-independent DeleteLink(uid).
                        if (_directoryService.HasRightsToDirectory(linkItem.EntityId, user, AccessType.ShareManage))
                        {
                            _linkItemRepository.DeleteLink(uid);
                        }

                        // The share flag is rebuilt from the links that remain, so the directory
                        // stays marked as shared while any other link to it exists.
                        var shareDirectory = _linkItemRepository.GetSharedEntities(items, EntityTypes.Directory);
                        _directoryService.SetHasShare(items, shareDirectory.FastAny());
                        break;
                    case EntityTypes.Document:

                        // Same pattern for documents: ShareManage triggers the second deletion,
                        // then the document's share flag follows whatever shared links remain.
                        if (_documentService.HasRightsToDocuments(user, AccessType.ShareManage, items).FastAny())
                        {
                            _linkItemRepository.DeleteLink(uid);
                        }

                        var shareDocument = _linkItemRepository.GetSharedEntities(items, EntityTypes.Document);
                        _documentRepository.UpdateShare(items, shareDocument.FastAny());
                        break;
                    case EntityTypes.ProjectDocument:
                        // Project document links are deleted by id only when the user has
                        // ShareManage on the project, and no share flag is updated. Other entity
                        // types get no step beyond the first deletion.
                        var project = _projectAccessRightService.HasRights(user, linkItem.EntityId, AccessType.ShareManage);
                        if (project != null)
                        {
                            _linkItemRepository.Delete(linkItem.Id);
                        }

                        break;
                }

                // The revocation is logged only if the link can no longer be found by id, so a
                // deletion that did not take effect writes no revocation record.
                if (_linkItemRepository.GetLink(linkItem.Id) is null)
                {
                    _logger.LogInformation(
                       "Отозвана внешняя ссылка. LinkId={LinkId};EntityType={EntityType};EntityId={EntityId};RevokedByUserId={RevokedByUserId};LinkFormat={LinkFormat}",
                       linkItem.Id,
                       linkItem.EntityType,
                       linkItem.EntityId,
                       user?.Id,
                       linkItem.UrlType);
                }
            }
        }

        /// <summary>
        /// Возвращает ссылку по уникальному идентификатору.
        /// </summary>
        /// <param name="id">Уникальный иденификатор.</param>
        /// <param name="user">Пользователь.</param>
        /// <returns>
        /// LinkItem.
        /// </returns>
        /// <exception cref="ApiException">
        /// Link does not found {id}
        /// or
        /// User does not have access rights to link {id}
        /// </exception>
        public LinkItem GetLink(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var result = _linkItemRepository.GetLink(id);

            if (result == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Link does not found by id:{id}, userId:{user.Id}");
            }

            if (result.UserId != user.Id)
            {
                var right = _documentService.GetMaxRightsDocuments(user, result.EntityId, result.EntityType);
                if (right == null || !right.Value.HasFlag(AccessType.ShareManage))
                {
                    throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid,
                        $"User does not have access rights to link id:{id}, userId:{user.Id}");
                }
            }

            return result;
        }

        /// <summary>
        /// Возвращает ссылку.
        /// </summary>
        /// <param name="uid">Уникальный идентификатор ссылки.</param>
        /// <returns>Ссылка.</returns>
        public LinkItem GetLink(string uid, User user, bool checkRights = true)
        {
            uid = uid?.Trim();
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }

            var result = _linkItemRepository.GetLink(uid);
            if (result == null)
            {
                var i = uid.LastIndexOf('_');
                if ((i <= 0)
                    || !long.TryParse(uid[(i + 1)..], NumberStyles.None, CultureInfo.InvariantCulture,
                                      out long version))
                {
                    return null;
                }

                result = _linkItemRepository.GetLink(uid[..i]);
                if (result == null)
                {
                    return null;
                }

                result.Version = version;
            }

            if (checkRights)
            {
                SetAccessToLink(user, result);
            }

            return result;
        }

        /// <summary>
        /// Links with lifetime Removed, Unlimited, None, Day or OneHour keep their stored access
        /// type. For other lifetimes, such as SingleCall and Protected, a document or directory
        /// link opened by a signed-in user takes that user's maximum right, which can be higher or
        /// lower than the stored one. No right or Deny throws. Anonymous callers and other entity
        /// types leave the link unchanged.
        /// </summary>
        private void SetAccessToLink(User user, LinkItem link)
        {
            if (link != null)
            {
                if (link.LifeTime == LinkLifeTimeType.Removed
                           || link.LifeTime == LinkLifeTimeType.Unlimited
                           || link.LifeTime == LinkLifeTimeType.None
                           || link.LifeTime == LinkLifeTimeType.Day
                           || link.LifeTime == LinkLifeTimeType.OneHour)
                {
                    return;
                }

                if (user != null)
                {
                    switch (link.EntityType)
                    {
                        case EntityTypes.Document:
                        case EntityTypes.Directory:
                            var right = _documentService.GetMaxRightsDocuments(user, link.EntityId, link.EntityType);
                            if (right == null || right == AccessType.Deny)
                            {
                                throw new ApiException(ApiStatusCode.CustomerSecurityKeyInvalid, "Did not have access rights Directory");
                            }

                            if (right != link.AccessType)
                            {
                                link.AccessType = right.Value;
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Преобразует ссылку в DataModel.
        /// </summary>
        /// <param name="result">Линк.</param>
        /// <exception cref="ArgumentNullException">result.</exception>
        public LinkDataModel GetMapLink(LinkItem result)
        {
            ArgumentNullException.ThrowIfNull(result);

            var dsMapAction = "/api/v1/Link";
            // Day links, which GetEditResponse creates for indexable formats, use the "/ds" action
            // of the link endpoint.
            if (result.LifeTime == LinkLifeTimeType.Day)
            {
                dsMapAction = "/api/v1/Link/ds";
            }

            var docServerUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);

            // The internal API URL setting wins. When it is blank, the site URL setting is used
            // with the API default. apiSourceUrl is built from this value even for types whose
            // apiUrl is overridden below, except ProjectDocument, which rebuilds it.
            var apiUrl = _messageSettingsService.GetDefault(MessageKeys.ApiUrlInternal, string.Empty);
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                apiUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.ApiUrlDefault);
            }

            var apiSourceUrl = $"{apiUrl}/api/v1/Documents?id={result.EntityId}";
            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

            switch (result.EntityType)
            {
                case EntityTypes.ProjectDocument:
                    siteUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    apiUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    apiSourceUrl = $"{apiUrl}/api/v1/Projects?id={result.EntityId}";
                    break;
                case EntityTypes.UserAvatar:
                    siteUrl = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                    apiUrl = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                    break;
                case EntityTypes.File:
                case EntityTypes.Directory:
                    siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
                    apiUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
                    break;
                default:
                    break;
            }

            // Anonymous links get the current UTC ticks in the token and all others get 0. The
            // token is JSON of UserId, Date and LinkId, encrypted by the crypto storage service.
            var encryptAccessInfo = new EncryptAccessInfo
            {
                UserId = result.UserId,
                Date = result.IsAnonymous ? DateTime.UtcNow.Ticks : 0,
                LinkId = result.Id
            };

            var json = JsonConvert.SerializeObject(encryptAccessInfo);
            var encryptedAccessInfo = _cryptoStorageService.Encrypt(json);

            var uid = result.Uid ?? "";

            // Only document uids get the "_Version" suffix, which the GetLink overloads parse
            // back. The suffix uses the version as it is at this point, so a document link with
            // Version 0 gets "uid_0", even though Version is replaced with EntityId further down.
            if (result.EntityType == EntityTypes.Document)
            {
                uid = $"{result.Uid}_{result.Version}";
            }

            // Directory links point to "/shared-to-me/{EntityId}", "/link/{uid}" and
            // "/docs/{EntityId}". All other types use the link endpoint with uid and secure.
            // Example: document Uid "abc", Version 900, Day lifetime gives Url
            // "{siteUrl}/api/v1/Link/ds?uid=abc_900&secure=<token>".
            var internalUrl = result.EntityType == EntityTypes.Directory ? $"{apiUrl}/shared-to-me/{result.EntityId}" : $"{apiUrl}{dsMapAction}?uid={uid}&secure={encryptedAccessInfo}";
            var url = result.EntityType == EntityTypes.Directory ? siteUrl + "/link/" + uid : $"{siteUrl}{dsMapAction}?uid={uid}&secure={encryptedAccessInfo}";
            string urlPage = result.EntityType == EntityTypes.Directory ? $"{siteUrl}/docs/{result.EntityId}" : $"{siteUrl}/Link?uid={uid}&secure={encryptedAccessInfo}";
            // StandardUrl is the "/doc.html?uid=" page for documents and the page URL for files
            // and projects. Directories and every other type use url.
            string urlLink = result.EntityType switch
            {
                EntityTypes.Directory => url,
                EntityTypes.Document => siteUrl + "/doc.html?uid=" + uid,
                EntityTypes.File or EntityTypes.Project => urlPage,
                _ => url
            };
            
            if (result.Version == 0)
            {
                result.Version = result.EntityId;
            }
            
            // UserId in the model carries the encrypted token, not the numeric id. Only the
            // presence of a password is exposed, through HasPassword.
            var linkDataModel = new LinkDataModel
            {
                SourceUrl = apiSourceUrl,
                Url = url,
                StandardUrl = urlLink,
                InternalUrl = internalUrl,
                Uid = uid,
                TempUid = uid,
                Link = urlPage,
                Version = result.Version,
                DocServerUrl = docServerUrl,
                UserId = encryptedAccessInfo,
                UrlType = result.UrlType,
                HasPassword = !string.IsNullOrEmpty(result.Password),
                ExpirationDate = result.ExpirationDate
            };

            return linkDataModel;
        }

        public void UpdateLastAccessDate(long id)
        {
            _linkItemRepository.UpdateLastAccessDate(id);
        }
    }
}
