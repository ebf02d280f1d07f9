/*
 * Decides whether a file may be uploaded. It first rejects blank names and names containing '/',
 * '\\' or ':'. It then gathers the quotas linked to the target directory, the user, the user's
 * roles and the directory's parents, and evaluates the upload policies attached to those quotas
 * against the file's extension and, when requested, its detected content type. ValidateFileName
 * checks only the name, ValidateUpload runs the full check, and GetForbiddenExtensions tests many
 * names at once. The request object is shared state: ResolveDirectory stores the loaded directory
 * on it, so quota resolution and the rejection audit both reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.FileGroups
{
    public sealed class FileGroupValidationService : IFileGroupValidationService
    {
        /// <summary>
        /// Shown when the highest-ranked violation is MimeTypeMismatch; UndeterminedMessage covers
        /// FileTypeUndetermined, and every other reason gets the general policy message.
        /// </summary>
        private const string MimeMismatchMessage = "Фактический тип файла не соответствует разрешённому типу.";
        private const string UndeterminedMessage =
            "Не удалось достоверно определить тип файла.";

        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
        private readonly IFileTypeDetector _fileTypeDetector;
        private readonly IUserActionService _userActionService;
        private readonly ILogger _logger;
        /// <summary>
        /// Returns the upload policies bound to a list of quota ids; an empty result means no
        /// policy applies and the file is allowed.
        /// </summary>
        private readonly IFileUploadPolicyRepository _policyRepository;

        public FileGroupValidationService(
            IQuotaRelationsRepository quotaRelationsRepository,
            IDocumentDirectoryRepository directoryRepository,
            IDirectoryHierarchyRepository directoryHierarchyRepository,
            IFileTypeDetector fileTypeDetector,
            IUserActionService userActionService,
            ILogger<FileGroupValidationService> logger,
            IFileUploadPolicyRepository policyRepository)
        {
            _quotaRelationsRepository = quotaRelationsRepository;
            _directoryRepository = directoryRepository;
            _directoryHierarchyRepository = directoryHierarchyRepository;
            _fileTypeDetector = fileTypeDetector;
            _userActionService = userActionService;
            _logger = logger;
            _policyRepository = policyRepository;
        }

        /// <summary>
        /// Name-only check: it consults no quota or policy and is never audited. It allows any name
        /// that stays non-blank after normalization and whose raw form has no path or drive
        /// separator.
        /// </summary>
        public FileGroupValidationResult ValidateFileName(ValidateFileNameRequest request, string fileName)
        {
            ArgumentNullException.ThrowIfNull(request);

            var normalizedFileName = FileGroupNameHelper.NormalizeFileName(fileName);
            if (!string.IsNullOrWhiteSpace(normalizedFileName) && fileName.IndexOfAny(['/', '\\', ':']) < 0)
            {
                return Allowed(NormalizeExtension(normalizedFileName));
            }

            return Denied(
                FileGroupValidationReason.ParseError,
                NormalizeExtension(normalizedFileName),
                null,
                message: "Тип файла запрещён политикой хранения/квотой.");
        }

        /// <summary>
        /// Full validation. Rejections are audited only when a violations list is present, and only
        /// the evaluation path in ValidateInternal fills that list, so parse-error denials are not
        /// audited.
        /// </summary>
        public FileGroupValidationResult ValidateUpload(
            ValidateFileNameRequest request,
            string fileName,
            Stream stream)
        {
            ArgumentNullException.ThrowIfNull(request);

            var result = ValidateInternal(request, fileName, stream);
            if (!result.IsAllowed && result.PolicyViolations.FastAny())
            {
                AuditRejection(request, fileName, result);
            }

            return result;
        }

        /// <summary>
        /// Extension-only counterpart of ValidateUpload that ignores request.Checks and reads no
        /// content. For example, "a.PDF", "b.pdf" and "notes" collapse to two keys, the lower-cased
        /// extension and "" for the name without one, and each key is returned if any applicable
        /// policy denies it.
        /// </summary>
        public List<string> GetForbiddenExtensions(
            ValidateFileNameRequest request,
            IEnumerable<string> fileNames)
        {
            ArgumentNullException.ThrowIfNull(request);

            // A null fileNames sequence counts as empty, and extensions are de-duplicated
            // case-insensitively before any repository call.
            var extensions = (fileNames ?? [])
                .Select(x => NormalizeExtension(FileGroupNameHelper.NormalizeFileName(x)) ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (extensions.Count == 0)
            {
                return [];
            }

            var quotas = ResolveApplicableQuotas(request);
            var uploadPolicies = _policyRepository.GetApplicable(quotas.Select(x => x.Id).ToList());
            if (uploadPolicies.Count == 0)
            {
                return [];
            }

            return extensions
                .Where(extension => uploadPolicies.Any(policy => FileUploadPolicyEvaluator.IsExtensionDenied(
                    policy,
                    extension)))
                .ToList();
        }

        /// <summary>
        /// The steps are ordered from cheapest to most expensive. Name validation comes first, then
        /// an early allow when no check flag is set, which skips quota loading. Next comes an allow
        /// when no policy applies, and only then are the stream contents inspected.
        /// </summary>
        private FileGroupValidationResult ValidateInternal(
            ValidateFileNameRequest request,
            string fileName,
            Stream stream)
        {
            // The separator test runs on the raw name rather than the normalized one, so a name
            // such as "dir/a.txt" is denied with ParseError whatever normalization produces.
            var pathInjection = !string.IsNullOrWhiteSpace(fileName)
                                && fileName.IndexOfAny(['/', '\\', ':']) >= 0;
            var normalizedFileName = FileGroupNameHelper.NormalizeFileName(fileName);
            var extension = NormalizeExtension(normalizedFileName);

            if (string.IsNullOrWhiteSpace(normalizedFileName) || pathInjection)
            {
                return Denied(
                    FileGroupValidationReason.ParseError,
                    extension,
                    null,
                    "Тип файла запрещён политикой хранения/квотой.");
            }

            var checks = request.Checks;
            if (!checks.HasAnyCheck())
            {
                return Allowed(extension);
            }

            var quotas = ResolveApplicableQuotas(request);
            var uploadPolicies = _policyRepository.GetApplicable(quotas.Select(x => x.Id).ToList());
            if (uploadPolicies.Count == 0)
            {
                return Allowed(extension);
            }

            // The stream is read only when MIME compatibility or content-signature checking is
            // requested; otherwise the evaluator receives null for the detected type.
            FileTypeDetectionResult? detected = (checks & (FileUploadChecks.MimeCompatibility | FileUploadChecks.ContentSignature)) != 0
                ? _fileTypeDetector.Detect(stream)
                : null;

            var evaluation = FileUploadPolicyEvaluator.Evaluate(
                uploadPolicies,
                extension,
                detected,
                checks);
            if (evaluation.Count == 0)
            {
                return Allowed(extension, detected?.MimeType);
            }

            // Picks one reason to report. MimeTypeMismatch ranks first, FileTypeUndetermined
            // second, and otherwise the first violation in evaluation order wins, because the sort
            // is stable. For example, violations [other, FileTypeUndetermined] yield
            // FileTypeUndetermined.
            var reason = evaluation
                .OrderByDescending(x => x.Reason == FileGroupValidationReason.MimeTypeMismatch)
                .ThenByDescending(x => x.Reason == FileGroupValidationReason.FileTypeUndetermined)
                .First()
                .Reason;

            var message = reason switch
            {
                FileGroupValidationReason.FileTypeUndetermined => UndeterminedMessage,
                FileGroupValidationReason.MimeTypeMismatch => MimeMismatchMessage,
                _ => "Тип файла запрещён политикой хранения/квотой."
            };

            var denied = Denied(reason, extension, detected?.MimeType, message);
            // The full violation list is kept alongside the single chosen reason, and its presence
            // is what makes ValidateUpload write an audit entry.
            denied.PolicyViolations = evaluation;
            return denied;
        }

        /// <summary>
        /// Collects quotas in a fixed order: target directory, user, roles, then parent
        /// directories. DistinctQuotas keeps the first quota seen for each Id. With no directory
        /// and no user the list is empty.
        /// </summary>
        private List<UserQuota> ResolveApplicableQuotas(ValidateFileNameRequest request)
        {
            var quotas = new List<UserQuota>();
            var directory = ResolveDirectory(request);
            if (directory is not null)
            {
                var entityType = directory.Type == DirectoryType.FileDepot
                    ? EntityTypes.Directory
                    : EntityTypes.Directory;
                AddQuota(quotas, _quotaRelationsRepository.GetQuota(entityType, directory.Id));

                // When there is no user, or the checks ask for the target directory's quota only,
                // only the directory's own quota is used.
                if (request.User is null || request.Checks.IsTargetDirectoryQuotaOnly())
                {
                    return DistinctQuotas(quotas);
                }
            }

            if (request.User is null)
            {
                return quotas;
            }

            AddQuota(quotas, _quotaRelationsRepository.GetQuota(EntityTypes.User, request.User.Id));

            var roleIds = request.User.Roles?.Select(x => x.Id).Distinct().ToList() ?? new List<long>(0);
            if (roleIds.FastAny())
            {
                quotas.AddRange(_quotaRelationsRepository.GetQuotaList(EntityTypes.Role, roleIds));
            }

            // Parent directory quotas are skipped for FileDepot directories, so their own quota
            // plus the user and role quotas apply.
            if (directory is not null && directory.Type != DirectoryType.FileDepot)
            {
                var parentIds = _directoryHierarchyRepository.GetParents(directory.Id).Distinct().ToList();
                if (parentIds.FastAny())
                {
                    quotas.AddRange(_quotaRelationsRepository.GetQuotaList(EntityTypes.Directory, parentIds));
                }
            }

            return DistinctQuotas(quotas);
        }

        /// <summary>
        /// Resolves the directory from the request and writes it back. A supplied Directory also
        /// fills a missing DirectoryId, and a repository lookup is cached in request.Directory, so
        /// later calls such as AuditRejection do not query the repository again.
        /// </summary>
        private DocumentDirectory? ResolveDirectory(ValidateFileNameRequest request)
        {
            if (request.Directory is not null)
            {
                request.DirectoryId ??= request.Directory.Id;
                return request.Directory;
            }

            // A missing, zero or negative id means there is no target directory.
            if (request.DirectoryId is null or <= 0)
            {
                return null;
            }

            request.Directory = _directoryRepository.GetByIds([request.DirectoryId.Value]).FirstOrDefault();
            return request.Directory;
        }

        /// <summary>
        /// Writes one FileUploadBlocked user action. Any exception is caught and logged as a
        /// warning, so an audit failure never changes the validation result returned to the caller.
        /// </summary>
        private void AuditRejection(
            ValidateFileNameRequest request,
            string fileName,
            FileGroupValidationResult result)
        {
            try
            {
                var directory = ResolveDirectory(request);
                string? path = null;
                if (directory is not null)
                {
                    // Loads every ancestor of the directory in one call and indexes the ancestors
                    // by Id so the parent walk below needs no further queries.
                    var directories = _directoryRepository.GetByIds(
                            _directoryHierarchyRepository.GetParents(directory.Id).ToList())
                        .ToDictionary(x => x.Id);
                    var names = new List<string> { directory.Name };
                    var parentId = directory.ParentId;
                    var visited = new HashSet<long> { directory.Id };
                    // Walks ParentId links upward. The visited set stops the walk on a cycle, and
                    // the walk also stops at the first parent absent from the loaded set. For
                    // example, Q3 under Reports under Finance yields the names [Q3, Reports,
                    // Finance], which become "/Finance/Reports/Q3" after reversal.
                    while (parentId.HasValue
                        && visited.Add(parentId.Value)
                        && directories.TryGetValue(parentId.Value, out var parent))
                    {
                        names.Add(parent.Name);
                        parentId = parent.ParentId;
                    }

                    names.Reverse();
                    path = "/" + string.Join("/", names);
                }

                var apiContext = request.ApiContext ?? request.User?.ApiContext;
                _userActionService.Save(
                [
                    new UserActionData
                    {
                        // -1 marks a rejection with no user on the request; the customer falls
                        // back to the directory's customer.
                        UserId = request.User?.Id ?? -1,
                        CustomerId = request.User?.CustomerId ?? directory?.CustomerId,
                        Date = DateTime.UtcNow,
                        Type = UserActionType.FileUploadBlocked,
                        EntityType = EntityTypes.FileContent,
                        EntityId = request.DirectoryId,
                        Description = $"Блокировка загрузки файла {fileName}: {result.Reason}",
                        Obj = new FileUploadBlockedUserActionJson
                        {
                            Path = path,
                            Context = apiContext,
                            FileName = fileName,
                            Extension = result.Extension,
                            DetectedMimeType = result.DetectedMimeType,
                            Reason = result.Reason.ToString(),
                            PolicyViolations = result.PolicyViolations
                        }
                    }
                ]);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Не удалось записать аудит отклонённой загрузки. UserId={UserId}; DirectoryId={DirectoryId}; FileName={FileName}; Reason={Reason}",
                    request.User?.Id,
                    request.DirectoryId,
                    fileName,
                    result.Reason);
            }
        }

        /// <summary>
        /// Returns "" for a blank name. Otherwise it trims trailing dots and spaces before taking
        /// the extension, so "report.pdf. " gives ".pdf", and "archive" gives "". The extension
        /// then passes through FileMimeType.ToLowerInvariantLocal.
        /// </summary>
        private static string? NormalizeExtension(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            var extension = Path.GetExtension(fileName.TrimEnd('.', ' '));
            return extension is null
                ? null
                : FileMimeType.ToLowerInvariantLocal(extension.Trim());
        }

        private static void AddQuota(List<UserQuota> quotas, UserQuota? quota)
        {
            if (quota is not null)
            {
                quotas.Add(quota);
            }
        }

        /// <summary>
        /// Removes nulls and keeps the first quota per Id, so the earlier, more specific source
        /// wins when sources share a quota.
        /// </summary>
        private static List<UserQuota> DistinctQuotas(IEnumerable<UserQuota?> quotas)
        {
            return quotas
                .Where(x => x is not null)
                .DistinctBy(x => x!.Id)
                .ToList()!;
        }

        private static FileGroupValidationResult Allowed(
            string? extension,
            string? detectedMimeType = null)
        {
            return new FileGroupValidationResult
            {
                IsAllowed = true,
                Reason = FileGroupValidationReason.None,
                Extension = extension,
                DetectedMimeType = detectedMimeType
            };
        }

        /// <summary>
        /// PolicyViolations is left unset here; ValidateInternal assigns it only for
        /// evaluation-based denials.
        /// </summary>
        private static FileGroupValidationResult Denied(
            FileGroupValidationReason reason,
            string? extension,
            string? detectedMimeType,
            string message)
        {
            return new FileGroupValidationResult
            {
                IsAllowed = false,
                Message = message,
                Reason = reason,
                Extension = extension,
                DetectedMimeType = detectedMimeType
            };
        }
    }
}
