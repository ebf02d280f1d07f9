/*
 * Prepares DLP scan work and gates downloads and shares on DLP results for documents and files.
 * ResolveBatchItems turns a batch request of document, file and directory ids into items that
 * carry either a scan request or a ready-made not-found result. It uses ResolveDirectoryIds to
 * expand directories and BuildNotFoundResult for failures. GetFileDownloadScanStatus fills in
 * missing document, directory and file ids, then decides whether a download may proceed, is
 * waiting on a scan, or starts a new scan by enqueuing a task and requesting it.
 * ShareEntityWithDlp shares documents that need no scan at once and saves the share of the others
 * as pending until their scan finishes.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

using System;
using System.Linq;
using System.Collections.Generic;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Services.Dlp;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Returns an empty list for a null request. Sources are processed in a fixed order:
        /// document ids, then file ids, then directories. Because AddItem drops a second item for
        /// the same positive file id, the earliest source wins: DocumentIds [5], where document 5
        /// holds file 42, together with FileIds [42] yields one item with DocumentId 5.
        /// </summary>
        private List<BatchScanItem> ResolveBatchItems(BatchDlpScanRequest request)
        {
            var items = new List<BatchScanItem>();
            if (request == null)
            {
                return items;
            }

            // Holds the positive file ids already added and is shared by all three sources through
            // AddItem.
            var uniqueFiles = new HashSet<long>();
            void AddItem(BatchScanItem item, long? fileId)
            {
                // Items with a null, zero or negative file id are always added, so not-found
                // results for missing documents or documents without a file are never collapsed. A
                // repeated positive id is skipped.
                if (fileId.HasValue && fileId.Value > 0 && !uniqueFiles.Add(fileId.Value))
                {
                    return;
                }

                items.Add(item);
            }

            if (request.DocumentIds?.FastAny() == true)
            {
                // Non-positive and repeated document ids are dropped before the repository call,
                // so a request made only of such ids adds nothing.
                var documentIds = request.DocumentIds
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList();
                if (documentIds.FastAny())
                {
                    var documents = _documentRepository.GetShort(documentIds);
                    // Used below to report each requested id that the repository did not return.
                    var foundIds = documents.Select(x => x.Id).ToHashSet();
                    foreach (var doc in documents)
                    {
                        if (doc == null)
                        {
                            continue;
                        }

                        // A document without a positive file id has nothing to scan, so it gets a
                        // precalculated failure instead of a scan request.
                        if (doc.FileId <= 0)
                        {
                            AddItem(new BatchScanItem
                            {
                                PrecalculatedResult = BuildNotFoundResult(
                                    doc.Id,
                                    doc.FileId,
                                    doc.DirectoryId,
                                    request.Action,
                                    "У документа отсутствует активная версия файла.")
                            }, doc.FileId);

                            continue;
                        }

                        AddItem(new BatchScanItem
                        {
                            Request = new FileDlpScanRequest
                            {
                                DocumentId = doc.Id,
                                FileId = doc.FileId,
                                DirectoryId = doc.DirectoryId,
                                Action = request.Action
                            }
                        }, doc.FileId);
                    }

                    // Missing documents are reported with file id 0 and no directory. Passing null
                    // keeps them out of the file dedup.
                    foreach (var missingDocumentId in documentIds.Where(x => !foundIds.Contains(x)))
                    {
                        AddItem(new BatchScanItem
                        {
                            PrecalculatedResult = BuildNotFoundResult(
                                missingDocumentId,
                                0,
                                null,
                                request.Action,
                                $"Документ {missingDocumentId} не найден.")
                        }, null);
                    }
                }
            }

            if (request.FileIds?.FastAny() == true)
            {
                var fileIds = request.FileIds
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList();
                // A null repository result is treated as no files found, so each requested id then
                // gets a not-found item unless that file id was already added.
                var fileMap = (_fileRepository.GetByIds(fileIds) ??
                        new List<FileEntity>())
                    .ToDictionary(x => x.Id, x => x);
                var docMap = _documentRepository.GetDocumentIdsByFileIds(fileIds) ?? new Dictionary<long, long?>();
                foreach (var fileId in fileIds)
                {
                    // A missing file still goes through dedup with its id, so it is suppressed if
                    // the same file id was already added from a document.
                    if (!fileMap.TryGetValue(fileId, out var fileEntity))
                    {
                        AddItem(new BatchScanItem
                        {
                            PrecalculatedResult = BuildNotFoundResult(null, fileId, null, request.Action, $"Файл {fileId} не найден.")
                        }, fileId);

                        continue;
                    }

                    // When the file has no linked document, the out value stays null and the scan
                    // request carries no DocumentId.
                    docMap.TryGetValue(fileId, out var documentId);
                    AddItem(new BatchScanItem
                    {
                        Request = new FileDlpScanRequest
                        {
                            DocumentId = documentId,
                            FileId = fileId,
                            DirectoryId = fileEntity.DirectoryId,
                            Action = request.Action
                        }
                    }, fileId);
                }
            }

            if (request.DirectoryIds?.FastAny() == true)
            {
                // With Recursive set, all descendant directories are included as well.
                var targetDirectoryIds = ResolveDirectoryIds(request.DirectoryIds, request.Recursive);
                foreach (var directoryId in targetDirectoryIds)
                {
                    // Each directory is queried separately, and its documents are handled the same
                    // way as in the document id branch above.
                    var docsInDirectory = _documentRepository.GetShort(directoryId);
                    if (!docsInDirectory.FastAny())
                    {
                        continue;
                    }

                    foreach (var doc in docsInDirectory)
                    {
                        if (doc == null)
                        {
                            continue;
                        }

                        if (doc.FileId <= 0)
                        {
                            AddItem(new BatchScanItem
                            {
                                PrecalculatedResult = BuildNotFoundResult(
                                    doc.Id,
                                    doc.FileId,
                                    doc.DirectoryId,
                                    request.Action,
                                    "У документа отсутствует активная версия файла.")
                            }, doc.FileId);

                            continue;
                        }

                        AddItem(new BatchScanItem
                        {
                            Request = new FileDlpScanRequest
                            {
                                DocumentId = doc.Id,
                                FileId = doc.FileId,
                                DirectoryId = doc.DirectoryId,
                                Action = request.Action
                            }
                        }, doc.FileId);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Breadth-first walk from the positive input ids. The result set doubles as the visited
        /// set, so a directory reached twice, or a cycle in the hierarchy, is expanded once.
        /// Without recursion the result is just the distinct positive inputs, and a null input
        /// gives an empty list.
        /// </summary>
        private List<long> ResolveDirectoryIds(IEnumerable<long> directoryIds, bool recursive)
        {
            var result = new HashSet<long>();
            if (directoryIds == null)
            {
                return result.ToList();
            }

            var queue = new Queue<long>(directoryIds.Where(x => x > 0));
            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                if (!result.Add(currentId))
                {
                    continue;
                }

                if (!recursive)
                {
                    continue;
                }

                // A null children list is treated as a leaf.
                var children = _directoryHierarchyRepository.GetChildren(currentId);
                if (children == null)
                {
                    continue;
                }

                foreach (var childId in children)
                {
                    // Skipping already-collected ids here keeps the queue small. The Add check
                    // above still catches an id enqueued twice before it was processed.
                    if (childId <= 0 || result.Contains(childId))
                    {
                        continue;
                    }

                    queue.Enqueue(childId);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Splits totalCount into consecutive chunk sizes no larger than batchSize. For 10 items in
        /// batches of 4 the loop yields 4, 4 and then Math.Min(4, 10 - 8) = 2. Zero or negative
        /// arguments give an empty list.
        /// </summary>
        private static List<int> BuildBatchSizes(int totalCount, int batchSize)
        {
            var result = new List<int>();
            if (totalCount <= 0 || batchSize <= 0)
            {
                return result;
            }

            for (var offset = 0; offset < totalCount; offset += batchSize)
            {
                result.Add(Math.Min(batchSize, totalCount - offset));
            }

            return result;
        }

        /// <summary>
        /// Produces a comma-separated list of distinct positive ids; for example, [3, 3, -1, 7]
        /// gives "3,7". A null input, or one where every id is filtered out, gives an empty string.
        /// </summary>
        private static string FormatIdsForLog(IEnumerable<long> ids)
        {
            if (ids == null)
            {
                return string.Empty;
            }

            var list = ids
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            if (!list.FastAny())
            {
                return string.Empty;
            }

            return string.Join(",", list);
        }

        /// <summary>
        /// Builds a terminal result for a target that cannot be scanned: no scan is needed, no
        /// profile applies and the action is not allowed. HasActiveScan and ShouldEnqueue keep
        /// their defaults.
        /// </summary>
        private static FileDlpScanCheckResult BuildNotFoundResult(
            long? documentId,
            long fileId,
            long? directoryId,
            DlpScanActions action,
            string message)
        {
            return new FileDlpScanCheckResult
            {
                Action = action,
                DocumentId = documentId,
                FileId = fileId,
                DirectoryId = directoryId,
                NeedScan = false,
                HasApplicableProfile = false,
                IsAllowed = false,
                Message = message
            };
        }

        /// <summary>
        /// Projects the internal check onto the download contract. A download is possible now only
        /// when the check allows it and no scan is running or being started. For example, IsAllowed
        /// true with HasActiveScan true gives CanDownloadNow false and IsPending true. ScanStarted
        /// is true only on the call that enqueued the scan.
        /// </summary>
        public FileDownloadCheckResult GetFileDownloadScanStatus(FileDlpScanRequest request, User user)
        {
            var scan = GetFileDownloadScanStatusInternal(request, user);
            return new FileDownloadCheckResult
            {
                CanDownloadNow = scan.IsAllowed && !scan.HasActiveScan && !scan.ShouldEnqueue,
                IsPending = scan.HasActiveScan || scan.ShouldEnqueue,
                ScanStarted = scan.ShouldEnqueue,
                Message = scan.Message,
                DocumentId = scan.DocumentId,
                FileId = scan.FileId
            };
        }

        private FileDlpScanCheckResult GetFileDownloadScanStatusInternal(FileDlpScanRequest request, User user)
        {
            // A null request is rejected with a BadRequest ApiException. Gaps in the ids are
            // filled from repositories instead.
            if (request == null)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "Запрос не может быть пустым.");
            }

            var module = user?.ApiContext?.Module;
            var documentId = request.DocumentId;
            var directoryId = request.DirectoryId;
            var fileId = request.FileId;

            // Ids are completed in sequence. The document is looked up from the file; then the
            // directory, and the file when FileId is exactly 0, come from the document; finally
            // the directory comes from the file if it is still unknown.
            if (!documentId.HasValue)
            {
                documentId = _documentRepository?.GetDocumentIdByFileId(fileId);
            }

            if (documentId.HasValue && !directoryId.HasValue)
            {
                var doc = _documentRepository.GetShort(new List<long> { documentId.Value }).FirstOrDefault();
                directoryId = doc?.DirectoryId;
                fileId = fileId == 0 ? doc?.FileId ?? 0 : fileId;
            }

            if (!directoryId.HasValue && fileId > 0)
            {
                directoryId = _fileRepository.Get(fileId)?.DirectoryId;
            }

            // Reached when no positive file id was given or found. The result denies the download
            // without touching the DLP service.
            if (fileId <= 0)
            {
                return BuildNotFoundResult(
                    documentId,
                    fileId,
                    directoryId,
                    DlpScanActions.Downloaded,
                    "Файл для скачивания не найден.");
            }

            // The customer is resolved only through a directory, so it stays null when no
            // directory id was found.
            long? customerId = directoryId.HasValue ? ResolveCustomerId(directoryId.Value) : null;

            // With no processing service, or when the module does not require DLP for downloads,
            // the scan is bypassed through BuildBypassedScanResult.
            if (_fileDlpProcessingService == null ||
                !IsDlpRequiredForAction(DlpScanActions.Downloaded, module))
            {
                return BuildBypassedScanResult(
                    documentId,
                    fileId,
                    directoryId,
                    customerId,
                    DlpScanActions.Downloaded);
            }

            var scan = CheckFileNeedScan(
                documentId,
                fileId,
                directoryId,
                customerId,
                DlpScanActions.Downloaded,
                module);

            // The customer id falls back from the scan's own value to the directory's and then to
            // the user's. This is the value the enqueued task and the scan request receive.
            var resolvedCustomerId = scan.CustomerId
                                     ?? customerId
                                     ?? (user?.CustomerId != null ? (long?)user.CustomerId.Value : (long?)null);

            var status = GetDlpScanStatus(scan.DocumentId, scan.FileId, scan.DirectoryId, DlpScanActions.Downloaded, module);

            // True when the processing service already holds at least one task for this file and
            // the download action. A null task list counts as none.
            var hasTasksForFile = _fileDlpProcessingService
                .GetByFileAndAction(scan.FileId, DlpScanActions.Downloaded, scan.DocumentId)
                ?.Count > 0;

            var result = new FileDlpScanCheckResult
            {
                Action = DlpScanActions.Downloaded,
                DocumentId = scan.DocumentId,
                FileId = scan.FileId,
                DirectoryId = scan.DirectoryId,
                CustomerId = scan.CustomerId,
                HasApplicableProfile = scan.HasApplicableProfile,
                NeedScan = scan.NeedScan,
                Message = scan.Message,
                IsAllowed = true
            };

            // The branches below are checked in priority order and each one returns, so the first
            // match decides the outcome. When no scan is needed or no profile applies, the
            // download is allowed.
            if (!scan.NeedScan || !scan.HasApplicableProfile)
            {
                result.IsAllowed = true;
                result.HasActiveScan = false;
                result.ShouldEnqueue = false;
                result.NeedScan = false;
                return result;
            }

            // A running scan leaves IsAllowed true, yet the outer mapping still reports the
            // download as pending rather than available.
            if (status.HasActiveScan)
            {
                result.IsAllowed = true;
                result.HasActiveScan = true;
                result.ShouldEnqueue = false;
                result.Message = status.Message;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "Идёт DLP/AV-проверка файла.";
                }

                return result;
            }

            // An existing task means a scan was already requested, so nothing new is enqueued and
            // the stored status decides. A denied status without a message falls back to a fixed
            // denial text.
            if (hasTasksForFile)
            {
                result.IsAllowed = status.IsAllowed;
                result.HasActiveScan = status.HasActiveScan;
                result.ShouldEnqueue = false;
                result.Message = !status.IsAllowed
                    ? status.Message ?? "Доступ к скачиванию файла запрещён политикой безопасности."
                    : scan.Message;

                return result;
            }

            if (scan.ShouldEnqueue)
            {
                // Both the task record and the scan request are issued. The result is marked
                // ShouldEnqueue, so the caller sees the download as pending and as having started
                // a scan.
                _fileDlpProcessingService.Enqueue(
                    scan.FileId,
                    resolvedCustomerId,
                    scan.Action,
                    scan.DocumentId,
                    user?.Id);

                RequestDlpScan(
                    scan.FileId,
                    scan.DirectoryId,
                    scan.Action,
                    scan.DocumentId,
                    resolvedCustomerId,
                    user);

                result.IsAllowed = true;
                result.HasActiveScan = false;
                result.ShouldEnqueue = true;
                result.NeedScan = true;
                result.Message = "Файл отправлен на DLP/AV-проверку, по результату придёт уведомление.";

                return result;
            }

            // Fallback when no task exists and no enqueue is requested: the stored status alone
            // decides, with the same message rules as the task branch.
            result.IsAllowed = status.IsAllowed;
            result.HasActiveScan = status.HasActiveScan;
            result.ShouldEnqueue = false;
            result.NeedScan = scan.NeedScan;
            result.Message = !status.IsAllowed
                ? status.Message ?? "Доступ к скачиванию файла запрещён политикой безопасности."
                : scan.Message;

            if (result.HasActiveScan && string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = "Идёт DLP/AV-проверка файла.";
            }

            return result;
        }

        public DocumentShareDlpResult ShareEntityWithDlp(ShareEntityRequest request)
        {
            // Rights are checked before any document is loaded or any scan state is read.
            CheckRights(request);

            var ids = request.Ids.ToList();
            var documents = _documentRepository.GetShort(ids);
            var scans = new List<(DocumentInfo Document, FileDlpScanCheckResult Scan)>(documents.Count);
            var action = DlpScanActions.Share;

            // Сначала определяем состояние проверки для каждого фактического файла вложенного документа.
            foreach (var document in documents)
            {
                // No customer id is passed here, so CheckFileNeedScan works it out itself. The
                // CustomerId it returns is what deferred items use later.
                var scan = CheckFileNeedScan(
                    document.Id,
                    document.FileId,
                    document.DirectoryId,
                    null,
                    action,
                    request.User?.ApiContext?.Module);

                scans.Add((document, scan));
            }

            // Flags are aggregated over all documents. The reason is the first non-blank one in
            // document order.
            var needScan = scans.Any(item => item.Scan.NeedScan);
            var hasApplicableProfile = scans.Any(item => item.Scan.HasApplicableProfile);
            var reason = scans
                .Select(item => item.Scan.Reason)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            // Нет подходящих правил или проверка не требуется: выполняем обычный шаринг.
            if (!hasApplicableProfile || !needScan)
            {
                ShareEntity(request);

                return new DocumentShareDlpResult
                {
                    Deferred = false,
                    NeedScan = needScan,
                    HasApplicableProfile = hasApplicableProfile,
                    Reason = reason
                };
            }

            // Проверяемые файлы нельзя открывать до окончания проверки: шаринг для них выполняем асинхронно.
            var deferredCandidates = scans
                .Where(item => item.Scan.NeedScan)
                .Select(item => (
                    item.Scan.ShouldEnqueue,
                    item.Document.Id,
                    item.Document.FileId,
                    item.Scan.CustomerId,
                    item.Scan.Action,
                    item.Document.DirectoryId))
                .ToList();

            // Each document that needs no scan lands here, so this list and deferredCandidates
            // together cover every loaded document exactly once.
            var nonBlockingItems = scans
                .Where(item => !item.Scan.NeedScan)
                .Select(item => item.Document.Id)
                .ToList();

            // Не требующие проверки документы открываются сразу; проверяемые ждут событие результата.
            if (nonBlockingItems.Any())
            {
                // The copy keeps the listed share settings but narrows Ids to the unscanned
                // documents, so the scanned ones are not shared by this call.
                var nonBlockingShareRequest = new ShareEntityRequest
                {
                    User = request.User,
                    Ids = nonBlockingItems
                };
                nonBlockingShareRequest.UserIds = request.UserIds?.ToList();
                nonBlockingShareRequest.EntityType = request.EntityType;
                nonBlockingShareRequest.Type = request.Type;
                nonBlockingShareRequest.RoleIds = request.RoleIds?.ToList();
                nonBlockingShareRequest.Notify = request.Notify;
                nonBlockingShareRequest.ApiContext = request.ApiContext;
                nonBlockingShareRequest.Recursive = request.Recursive;
                ShareEntity(nonBlockingShareRequest);
            }

            // For each deferred document, the task is recorded and the scan is requested unless one
            // is already running, and the pending share is saved. Deferred in the result is true as
            // soon as one document is held.
            foreach (var candidate in deferredCandidates)
            {
                // When the scan reports no enqueue, only the pending share is saved and no new
                // task or scan request is made.
                if (!candidate.ShouldEnqueue)
                {
                    SavePendingShare(candidate.Id, candidate.FileId, candidate.CustomerId, request, action);
                    continue;
                }

                // The task uses the action from the scan result, while the scan request and the
                // pending share use the Share action fixed above.
                _fileDlpProcessingService?.Enqueue(
                    candidate.FileId,
                    candidate.CustomerId,
                    candidate.Action,
                    candidate.Id,
                    request.User?.Id);

                RequestDlpScan(
                    candidate.FileId,
                    candidate.DirectoryId,
                    action,
                    candidate.Id,
                    candidate.CustomerId,
                    request.User);

                SavePendingShare(candidate.Id, candidate.FileId, candidate.CustomerId, request, action);
            }

            return new DocumentShareDlpResult
            {
                Deferred = deferredCandidates.Count > 0,
                NeedScan = needScan,
                HasApplicableProfile = hasApplicableProfile,
                Reason = reason
            };
        }

        /// <summary>
        /// Checks only for a null request, then calls ShareEntity directly without the per-document
        /// scan step of ShareEntityWithDlp.
        /// </summary>
        public void ShareEntityQueue(ShareEntityRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ShareEntity(request);
        }
    }
}
