/*
 * Works out which permissions a controller action needs by inspecting its action arguments before
 * the action runs. A static helper turns file, document and folder ids into directory ids and
 * checks them against the directories the directory service reports as available. Before that
 * check, it drops any ids already covered by a public shared link's scope. Three resolvers serve
 * user endpoints: reading a user, updating a full profile, and changing device locale settings.
 * Each returns an invalid-request result, a no-op, or a set of permission codes. The update
 * resolver compares each section of the incoming model with stored user data and adds one code per
 * changed section, choosing profile.* codes for self-edits and users.* codes otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Controllers.Models.Settings;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;

namespace Storage.Server.Controllers.PermissionResolvers
{
    /// <summary>
    /// Each public Resolve* method returns NoOp when nothing is left to check, InvalidRequest when
    /// a requested entity does not exist, and Forbidden when any parent directory is outside the
    /// available set.
    /// </summary>
    internal static class MyDocumentsResolverHelper
    {
        /// <summary>
        /// Maps file ids to their documents and then to the documents' directories; files whose
        /// lookup yields no document id are skipped, so a request made only of such files resolves
        /// to NoOp.
        /// </summary>
        public static ResolvedPermissionResult ResolveFiles(ActionExecutingContext context, IDocumentRepository documentRepository, IDirectoryService directoryService, IEnumerable<long> sourceFileIds)
        {
            // Null input is treated as empty, non-positive ids are dropped and duplicates removed,
            // e.g. [0, 4, 4, -2] becomes [4].
            List<long> fileIds = (sourceFileIds ?? Enumerable.Empty<long>()).Where(index => index > 0).Distinct().ToList();
            if (fileIds.Count == 0) return ResolvedPermissionResult.NoOp();
            // The repository result is a map whose values may be null; only non-null document ids
            // survive, deduplicated because several files can belong to one document.
            List<long> documentIds = documentRepository.GetDocumentIdsByFileIds(fileIds).Values.Where(documentId => documentId.HasValue).Select(documentId => documentId.Value).Distinct().ToList();
            if (documentIds.Count == 0) return ResolvedPermissionResult.NoOp();
            List<global::Storage.Server.Contracts.Entities.DocumentInfo> documents = documentRepository.GetShort(documentIds);
            return HasDirectoryAccess(directoryService, documents.Select(x => x.DirectoryId));
        }

        /// <summary>
        /// Document ids inside the public link's scope are removed first; every remaining id must
        /// exist and sit in an available directory.
        /// </summary>
        public static ResolvedPermissionResult ResolveDocuments(ActionExecutingContext context, IDocumentRepository documentRepository, IDirectoryService directoryService, IEnumerable<long> sourceDocumentIds, string linkUid = null)
        {
            List<long> documentIds = ExcludeLinkScopedIds(context, EntityTypes.Document, sourceDocumentIds, linkUid);
            if (documentIds.Count == 0) return ResolvedPermissionResult.NoOp();
            List<global::Storage.Server.Contracts.Entities.DocumentInfo> documents = documentRepository.GetShort(documentIds);
            // The ids were deduplicated, so a shorter result means at least one id has no
            // document; e.g. asking for [5, 9] and getting only 5 back yields InvalidRequest
            // instead of a partial check.
            if (documents.Count != documentIds.Count) return ResolvedPermissionResult.InvalidRequest();
            return HasDirectoryAccess(directoryService, documents.Select(x => x.DirectoryId));
        }

        /// <summary>
        /// The document check runs only if the directory check was neither Forbidden nor
        /// InvalidRequest, so the first failure wins and a NoOp directory result defers entirely to
        /// the documents' result.
        /// </summary>
        public static ResolvedPermissionResult ResolveDirectoryAndDocumentIds(ActionExecutingContext context, IDirectoryService directoryService, IDocumentRepository documentRepository, IEnumerable<long> directoryIds, IEnumerable<long> documentIds, string linkUid = null)
        {
            ResolvedPermissionResult directoryResult = ResolveDirectoryIds(context, directoryService, directoryIds, linkUid);
            if (directoryResult.IsForbidden || directoryResult.IsInvalidRequest) return directoryResult;
            return ResolveDocuments(context, documentRepository, directoryService, documentIds, linkUid);
        }

        /// <summary>
        /// Same short-circuit with files checked first; no link uid is passed, so the document step
        /// still looks for one in the action arguments or header through GetPublicLinkUid.
        /// </summary>
        public static ResolvedPermissionResult ResolveFileAndDocumentIds(ActionExecutingContext context, IDirectoryService directoryService, IDocumentRepository documentRepository, IEnumerable<long> fileIds, IEnumerable<long> documentIds)
        {
            ResolvedPermissionResult fileResult = ResolveFiles(context, documentRepository, directoryService, fileIds);
            if (fileResult.IsForbidden || fileResult.IsInvalidRequest)
                return fileResult;
            return ResolveDocuments(context, documentRepository, directoryService, documentIds);
        }

        /// <summary>
        /// An empty list falls through to HasDirectoryAccess, which also yields NoOp for no ids.
        /// </summary>
        private static ResolvedPermissionResult ResolveDirectoryIds(ActionExecutingContext context, IDirectoryService directoryService, IEnumerable<long> sourceDirectoryIds, string linkUid = null)
        {
            List<long> directoryIds = ExcludeLinkScopedIds(context, EntityTypes.Folder, sourceDirectoryIds, linkUid);
            // Each remaining id costs one directory lookup, and a single missing directory turns
            // the whole request into InvalidRequest before access is checked.
            if (directoryIds.Any(id => directoryService.GetDirectory(id) == null)) return ResolvedPermissionResult.InvalidRequest();
            return HasDirectoryAccess(directoryService, directoryIds);
        }

        /// <summary>
        /// Collects positive int or long ids from the named action arguments, then applies the same
        /// existence and access checks as ResolveDirectoryIds.
        /// </summary>
        public static ResolvedPermissionResult ResolveDirectories(ActionExecutingContext context, IDirectoryService directoryService, IEnumerable<string> argumentNames)
        {
            List<long> directoryIds = ExcludeLinkScopedIds(context, EntityTypes.Folder, GetIds(context, argumentNames), null);
            if (directoryIds.Count == 0) return ResolvedPermissionResult.NoOp();
            if (directoryIds.Any(id => directoryService.GetDirectory(id) == null)) return ResolvedPermissionResult.InvalidRequest();
            return HasDirectoryAccess(directoryService, directoryIds);
        }

        /// <summary>
        /// Picks the link uid in priority order: the explicit value, then a non-blank string "uid"
        /// action argument, then the DirectoryUid request header.
        /// </summary>
        public static string GetPublicLinkUid(ActionExecutingContext context, string explicitUid = null)
        {
            if (!string.IsNullOrWhiteSpace(explicitUid)) return explicitUid;
            // A "uid" argument of another type, or a blank string, falls through to the header
            // path.
            if (context.ActionArguments.TryGetValue("uid", out object uidArgument) && uidArgument is string uid && !string.IsNullOrWhiteSpace(uid)) return uid;
            // The header is only considered when the action has an argument named "request".
            if (!context.ActionArguments.TryGetValue("request", out object request)) return null;
            string headerUid = context.HttpContext.Request.Headers["DirectoryUid"].ToString();
            if (string.IsNullOrWhiteSpace(headerUid)) return null;
            // The header is honoured only for these two request types; with any other request type
            // the result is null, so nothing is excluded.
            if (!(request is AddDocumentDirectoryRequest || request is FileUploadRequest)) return null; return headerUid;
        }

        /// <summary>
        /// Returns the ids that still need a directory access check: the positive, distinct ids
        /// minus those inside the scope of the public link.
        /// </summary>
        public static List<long> ExcludeLinkScopedIds(ActionExecutingContext context, EntityTypes entityType, IEnumerable<long> sourceIds, string explicitUid)
        {
            List<long> ids = (sourceIds ?? Enumerable.Empty<long>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) return ids;
            string linkUid = GetPublicLinkUid(context, explicitUid);
            if (linkUid == null) return ids;
            // The access service is fetched from request services at call time; if it is not
            // registered, or RequestServices is null, every id stays in the list.
            ISharedLinkAccessService service = context.HttpContext.RequestServices?.GetService(typeof(ISharedLinkAccessService)) as ISharedLinkAccessService;
            if (service == null) return ids;
            SharedLinkAccessScope scope;
            // An ApiException while resolving the scope, or a null scope, also keeps every id, so
            // a failing link lookup falls back to the normal directory check.
            try { scope = service.ResolveAccessScope(linkUid); }
            catch (ApiException) { return ids; }
            if (scope == null) return ids;
            // Example: ids [3, 8] where only 8 is inside the scope returns [3].
            return ids.Where(id => !IsInsideScope(service, scope, entityType, id)).ToList();
        }

        /// <summary>
        /// An ApiException counts as outside the scope, so that id keeps being checked.
        /// </summary>
        private static bool IsInsideScope(ISharedLinkAccessService service, SharedLinkAccessScope scope, EntityTypes entityType, long id)
        {
            try { return service.IsEntityInsideScope(scope, entityType, id); }
            catch (ApiException) { return false; }
        }

        /// <summary>
        /// Sends all positive distinct ids to the directory service in one call and requires every
        /// one of them in the returned set; e.g. ids [3, 5] with available {3} gives Forbidden,
        /// while an empty list makes All true and yields NoOp.
        /// </summary>
        public static ResolvedPermissionResult HasDirectoryAccess(IDirectoryService directoryService, IEnumerable<long> directoryIds)
        {
            List<long> ids = directoryIds.Where(x => x > 0).Distinct().ToList();
            HashSet<long> allowedIds = directoryService.GetAvailableDirectoryIds(ids);
            if (!ids.All(allowedIds.Contains)) return ResolvedPermissionResult.Forbidden();
            return ResolvedPermissionResult.NoOp();
        }

        /// <summary>
        /// Only boxed long or int values above zero are collected; missing arguments, other types
        /// and non-positive values are skipped. Example: a=7 (int), b=7L, c=-1 gives [7].
        /// </summary>
        public static List<long> GetIds(ActionExecutingContext context, IEnumerable<string> argumentNames)
        {
            List<long> result = new List<long>();
            foreach (string argumentName in argumentNames)
            {
                if (!context.ActionArguments.TryGetValue(argumentName, out object value)) continue;
                switch (value)
                {
                    case long id when id > 0: result.Add(id); break;
                    case int id when id > 0: result.Add(id); break;
                }
            }
            return result.Distinct().ToList();
        }
    }

    /// <summary>
    /// Requires profile.read for reading one's own user record and users.read for anyone else's.
    /// </summary>
    public sealed class UserInfoReadPermissionResolver : IResolvedPermissionResolver
    {
        private readonly global::Storage.Server.Dal.Auth.IUserRepository _userRepository;

        public UserInfoReadPermissionResolver(global::Storage.Server.Dal.Auth.IUserRepository userRepository)
        {
            _userRepository = userRepository;
        }

        public ResolvedPermissionResult Resolve(ActionExecutingContext context)
        {
            // A missing userId argument, or one that is neither int nor long, gives
            // InvalidRequest.
            if (!TryGetUserId(context, out long userId))
                return ResolvedPermissionResult.InvalidRequest();

            global::Storage.Server.Contracts.Models.User user = _userRepository.Get(userId);
            // A status whose int value is -1 is rejected the same way as a missing user.
            if (user == null || (int)user.Status == -1)
                return ResolvedPermissionResult.InvalidRequest();

            // When no current user is found, the null-conditional comparison is false, so
            // users.read is required.
            bool isSelfOperation = CurrentUserHelper.GetActualCurrentUser(context, _userRepository)?.Id == user.Id;
            return ResolvedPermissionResult.ForPermissions(isSelfOperation ? "profile.read" : "users.read");
        }

        /// <summary>
        /// An int argument widens to long; any other type, including a string, fails with userId
        /// set to 0.
        /// </summary>
        private static bool TryGetUserId(ActionExecutingContext context, out long userId)
        {
            if (!context.ActionArguments.TryGetValue("userId", out object value))
            {
                userId = 0;
                return false;
            }

            switch (value)
            {
                case long longValue:
                    userId = longValue;
                    return true;
                case int intValue:
                    userId = intValue;
                    return true;
                default:
                    userId = 0;
                    return false;
            }
        }
    }

    /// <summary>
    /// Derives the permission codes for a full profile update from which sections of the request
    /// differ from stored data; an update that changes nothing needs no extra permission.
    /// </summary>
    public sealed class UserInfoUpdatePermissionResolver : IResolvedPermissionResolver
    {
        private readonly global::Storage.Server.Dal.Auth.IUserRepository _userRepository;
        private readonly global::Storage.Server.Dal.Auth.IRoleService _roleService;
        private readonly global::Storage.Server.Services.Users.IUserPositionsService _userPositionsService;
        private readonly global::Storage.Server.Services.UserQuotas.IUserQuotaService _userQuotaService;
        private readonly global::Storage.Server.Services.Emails.IUserEmailService _userEmailService;

        public UserInfoUpdatePermissionResolver(
            global::Storage.Server.Dal.Auth.IUserRepository userRepository,
            global::Storage.Server.Dal.Auth.IRoleService roleService,
            global::Storage.Server.Services.Users.IUserPositionsService userPositionsService,
            global::Storage.Server.Services.UserQuotas.IUserQuotaService userQuotaService,
            global::Storage.Server.Services.Emails.IUserEmailService userEmailService)
        {
            _userRepository = userRepository;
            _roleService = roleService;
            _userPositionsService = userPositionsService;
            _userQuotaService = userQuotaService;
            _userEmailService = userEmailService;
        }

        public ResolvedPermissionResult Resolve(ActionExecutingContext context)
        {
            // The first action argument of type FullUserInfoModel is taken as the request.
            FullUserInfoModel request = context.ActionArguments.Values.OfType<FullUserInfoModel>().FirstOrDefault();
            if (request == null)
                return ResolvedPermissionResult.InvalidRequest();

            global::Storage.Server.Contracts.Models.User user = _userRepository.Get(request.UserId);
            if (user == null)
                return ResolvedPermissionResult.InvalidRequest();

            // If the current user cannot be found the id becomes 0, so the edit counts as an admin
            // operation on the target.
            long currentUserId = CurrentUserHelper.GetActualCurrentUser(context, _userRepository)?.Id ?? 0;
            bool isAdminOperation = currentUserId != user.Id;
            // Only the first linked email on each side is compared.
            var currentLinkedEmail = _userEmailService.GetUserEmails(user).FirstOrDefault();
            var requestedLinkedEmail = request.LinkedEmails?.FirstOrDefault();
            // A removal is a non-null requested list that is empty or starts with null while the
            // user has an email; a null list means emails were not sent and counts as no change.
            bool hasMailRemove = request.LinkedEmails != null && currentLinkedEmail != null && requestedLinkedEmail == null;
            // A first requested email with Id 0 counts as a change even if its address matches the
            // stored one; one with a nonzero Id never does.
            bool hasMailUpdate = request.LinkedEmails != null && requestedLinkedEmail != null && requestedLinkedEmail.Id == 0;

            // Role and quota changes are only considered when editing another user, so a self-edit
            // never adds users.roles.management or users.quota.management and skips those lookups.
            List<string> requiredPermissionCodes = GetRequiredPermissionCodes(
                user,
                currentUserId,
                HasInfoChanges(request, user),
                HasCredentialsChanges(request, user),
                HasFilialChanges(request, user),
                request.GeneralInformation != null && request.GeneralInformation.Status != user.Status,
                isAdminOperation && HasRolesChanges(request, user),
                HasPositionsChanges(request, user),
                isAdminOperation && HasQuotaChanges(request, user),
                hasMailRemove || hasMailUpdate);

            return requiredPermissionCodes.Count > 0
                ? ResolvedPermissionResult.ForPermissions(requiredPermissionCodes)
                : ResolvedPermissionResult.NoOp();
        }

        /// <summary>
        /// Adds one code per changed section in a fixed order; info, credentials, positions and
        /// mail use profile.* codes for self-edits and users.* otherwise, while filial, status,
        /// roles and quota always use users.*. Example: a self-edit changing name and status gives
        /// ["profile.info.management", "users.status.management"].
        /// </summary>
        private static List<string> GetRequiredPermissionCodes(
            global::Storage.Server.Contracts.Models.User targetUser,
            long currentUserId,
            bool hasInfoChanges,
            bool hasCredentialsChanges,
            bool hasFilialChanges,
            bool hasStatusChanges,
            bool hasRolesChanges,
            bool hasPositionsChanges,
            bool hasQuotaChanges,
            bool hasMailChanges)
        {
            var requiredPermissionCodes = new List<string>();
            bool isSelfOperation = currentUserId == targetUser.Id;

            if (hasInfoChanges)
                requiredPermissionCodes.Add(isSelfOperation ? "profile.info.management" : "users.info.management");

            if (hasCredentialsChanges)
                requiredPermissionCodes.Add(isSelfOperation ? "profile.credentials.management" : "users.credentials.management");

            if (hasFilialChanges)
                requiredPermissionCodes.Add("users.filial.management");

            if (hasStatusChanges)
                requiredPermissionCodes.Add("users.status.management");

            if (hasRolesChanges)
                requiredPermissionCodes.Add("users.roles.management");

            if (hasPositionsChanges)
                requiredPermissionCodes.Add(isSelfOperation ? "profile.positions.management" : "users.positions.management");

            if (hasQuotaChanges)
                requiredPermissionCodes.Add("users.quota.management");

            if (hasMailChanges)
                requiredPermissionCodes.Add(isSelfOperation ? "profile.mail.management" : "users.mail.management");

            // Duplicates are removed ignoring case, keeping the order of first occurrence.
            return requiredPermissionCodes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// General fields are compared with the stored contact, additional fields with the contact
        /// and with the JSON stored in Contact.Json; a section that is null in the request counts
        /// as unchanged.
        /// </summary>
        private static bool HasInfoChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            var general = request.GeneralInformation;
            var additional = request.AdditionalInformation;
            var contact = user.Contact;
            global::Storage.Server.Contracts.Chat.V2.Contacts.ContactAdditional additionalData = null;

            // Without JSON the additional data stays null, so any non-empty requested value such
            // as Country counts as changed; malformed JSON makes Newtonsoft throw out of Resolve.
            if (!string.IsNullOrEmpty(contact?.Json))
                additionalData = Newtonsoft.Json.JsonConvert.DeserializeObject<global::Storage.Server.Contracts.Chat.V2.Contacts.ContactAdditional>(contact.Json);

            bool changedGeneralInfo = general != null &&
                (IsChanged(general.FirstName, contact?.FirstName) ||
                 IsChanged(general.Surname, contact?.Surname) ||
                 IsChanged(general.MiddleName, contact?.MiddleName) ||
                 IsChanged(general.MobilePhone, contact?.PhoneNumber));

            // BirthDate and Gender are compared directly rather than through IsChanged, so
            // whenever the additional section is sent they must match exactly, and gender is
            // compared by its int value.
            bool changedAdditionalInfo = additional != null &&
                (IsChanged(additional.InternetAddress, additionalData?.Profile) ||
                 IsChanged(additional.PhoneNumber, additionalData?.AdditionalPhoneNumber) ||
                 IsChanged(additional.PostIndex, additionalData?.PostIndex) ||
                 IsChanged(additional.Country, additionalData?.Country) ||
                 additional.BirthDate != contact?.BirthDate ||
                 additional.Gender != (int)user.Gender ||
                 IsChanged(additional.FullAddress?.Name, contact?.Address));

            return changedGeneralInfo || changedAdditionalInfo;
        }

        /// <summary>
        /// A null general section means credentials were not sent; email and login compare
        /// case-sensitively, so changing only letter case counts.
        /// </summary>
        private static bool HasCredentialsChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            var general = request.GeneralInformation;
            if (general == null)
                return false;

            var contact = user.Contact;
            return IsChanged(general.Email, contact?.Email) || IsChanged(general.Login, contact?.Login);
        }

        private static bool HasFilialChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            // A null customer or customer id means the filial was not sent and counts as
            // unchanged.
            var customerId = request.GeneralInformation?.Customer?.Id;
            return customerId != null && customerId != user.CustomerId;
        }

        /// <summary>
        /// Compares sorted id lists, so request order doesn't matter but duplicates do: [2, 1]
        /// equals stored [1, 2], while [1, 1] differs from [1]. A null role list means roles were
        /// not sent; an empty list against existing roles is a change.
        /// </summary>
        private bool HasRolesChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            if (request.GeneralInformation?.Roles == null)
                return false;

            var requestedRoleIds = request.GeneralInformation.Roles.Select(x => x.Id).OrderBy(x => x).ToList();
            var currentRoleIds = _roleService.GetByUser(user).Select(x => x.Id).OrderBy(x => x).ToList();

            return !requestedRoleIds.SequenceEqual(currentRoleIds);
        }

        /// <summary>
        /// Both sides are projected onto (Id, ParentUserId, Position) and sorted the same way;
        /// anonymous types compare by value, so matching entries are equal.
        /// </summary>
        private bool HasPositionsChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            if (request.GeneralInformation?.Positions == null)
                return false;

            var requestedPositions = request.GeneralInformation.Positions
                .Select(x => new { x.Id, x.ParentUserId, x.Position })
                .OrderBy(x => x.Id)
                .ThenBy(x => x.ParentUserId)
                .ThenBy(x => x.Position)
                .ToList();

            var currentPositions = _userPositionsService.GetPositions(new[] { user.Id })
                .SelectMany(x => x.Value)
                .Select(x => new { x.Id, x.ParentUserId, x.Position })
                .OrderBy(x => x.Id)
                .ThenBy(x => x.ParentUserId)
                .ThenBy(x => x.Position)
                .ToList();

            // The count check runs first, so the indexed comparison never reads past the end of
            // currentPositions.
            return requestedPositions.Count != currentPositions.Count
                || requestedPositions.Where((position, index) => !position.Equals(currentPositions[index])).Any();
        }

        private bool HasQuotaChanges(FullUserInfoModel request, global::Storage.Server.Contracts.Models.User user)
        {
            if (request.DataStorageQuota == null)
                return false;

            var currentMetrics = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
            var requestedQuotaId = request.DataStorageQuota.Id;
            // A missing quota counts as id 0, so requesting quota id 0 for a user without a quota
            // is no change.
            var currentQuotaId = currentMetrics.Quota?.Id ?? 0;

            return requestedQuotaId != currentQuotaId;
        }

        /// <summary>
        /// Null and empty compare as equal; the comparison is ordinal and case-sensitive, so "Ann"
        /// against "ann" is a change.
        /// </summary>
        private static bool IsChanged(string newValue, string oldValue)
        {
            return !string.Equals(newValue ?? string.Empty, oldValue ?? string.Empty, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Without a DeviceSettingsResponse argument the request is invalid; profile.locale.management
    /// is required only when Timezone is set, and a null Timezone adds no permission.
    /// </summary>
    public sealed class UserProfileLocalePermissionResolver : IResolvedPermissionResolver
    {
        public ResolvedPermissionResult Resolve(ActionExecutingContext context)
        {
            DeviceSettingsResponse request = context.ActionArguments.Values.OfType<DeviceSettingsResponse>().FirstOrDefault();
            if (request == null)
                return ResolvedPermissionResult.InvalidRequest();

            return request.Timezone != null
                ? ResolvedPermissionResult.ForPermissions("profile.locale.management")
                : ResolvedPermissionResult.NoOp();
        }
    }
}
