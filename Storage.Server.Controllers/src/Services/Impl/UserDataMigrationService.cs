/*
 * Serves the controller side of user data migration: it validates and starts batches of from/to
 * user pairs, reports progress per batch and per pair, and pages through file reports and history.
 * Starting, cancelling and retrying write the task through ITaskRepository, then refresh the task
 * cache, then publish a bus message for background processing. Status reads combine the migration
 * record from IUserDataMigrationsRepository, the live task (status and percent) from the cache,
 * and per-file counts from the file history repository. Every method that touches existing pairs
 * first checks, through EnsureUsersAccess, that the caller may access the customers of both users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Users;
using Storage.Server.Services.Customers;
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Сервис контроллера: создание батча задач переноса данных пользователей,
    /// выдача статуса batch-а, список/содержимое пар и история.
    /// </summary>
    public sealed class UserDataMigrationService : IUserDataMigrationService
    {
        /// <summary>
        /// Persists UserTask objects. Every status change here is saved through it before the cache
        /// is refreshed.
        /// </summary>
        private readonly ITaskRepository _taskRepository;
        /// <summary>
        /// Used only to publish batch start, retry and cancel messages.
        /// </summary>
        private readonly IBusManager _bus;
        private readonly IUserService _userService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
        private readonly IUserDataFileMigrationHistoryRepository _userDataFileMigrationHistoryRepository;
        /// <summary>
        /// Source of live task status and percent, and of the migration lookups used by cancel and
        /// retry. It is refreshed after every task save so that reads match the stored state.
        /// </summary>
        private readonly IUserDataMigrationTaskCacheService _taskCacheService;

        /// <summary>
        /// The injected ISingleRmqBus is held through its IBusManager interface.
        /// </summary>
        public UserDataMigrationService(
            ITaskRepository taskRepository,
            ISingleRmqBus bus,
            IUserService userService,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserDataMigrationsRepository userDataMigrationsRepository,
            IUserDataFileMigrationHistoryRepository userDataFileMigrationHistoryRepository,
            IUserDataMigrationTaskCacheService taskCacheService)
        {
            _taskRepository = taskRepository;
            _bus = bus;
            _userService = userService;
            _customerScopeAccessService = customerScopeAccessService;
            _userDataMigrationsRepository = userDataMigrationsRepository;
            _userDataFileMigrationHistoryRepository = userDataFileMigrationHistoryRepository;
            _taskCacheService = taskCacheService;
        }

        /// <summary>
        /// Validates the pairs and checks access to every user involved. It then stores one Running
        /// batch task, caches it and publishes a single message carrying all the pairs. The
        /// response holds only the batch task id.
        /// </summary>
        public MigrateUserDataResponse MigrateUserData(MigrateUserDataRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            // A null request, or one whose Pairs is empty, is rejected before any lookup.
            if (request == null || !request.Pairs.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            // Pair-shape rules are checked before any user is loaded, so malformed input never
            // reaches the user service.
            ValidatePairs(request.Pairs);

            var context = currentUser.ApiContext;
            // Collects each distinct user id from both sides. For example, pairs (1→2) and (3→2)
            // give [1, 3, 2].
            var userIds = request.Pairs.Select(x => x.FromUserId).Concat(request.Pairs.Select(x => x.ToUserId)).Distinct().ToList();
            var usersResult = _userService.GetByIds(userIds).Where(x => x.Status != UserStatus.Deleted).ToList();
            // Deleted users are filtered out first, so a missing or deleted user makes the counts
            // differ. In the example, if user 3 is deleted, 2 results against 3 ids gives NoRights
            // rather than NotFound. The same error is raised when any found user is outside the
            // caller's customer scope.
            if (usersResult.Count != userIds.Count || usersResult.Any(x => !_customerScopeAccessService.HasAccess(currentUser, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, ERROR_CODES.NoRights, "No rights");
            }

            // The batch task is saved first because the message needs its generated Id. StartTime
            // is stamped in UTC inside the serialized task data.
            var batchTask = _taskRepository.Save(new UserTask
            {
                UserId = currentUser.Id,
                Type = UserTaskType.MigrateUsersBatch,
                Status = UserTaskStatus.Running,
                Json = JsonConvert.SerializeObject(new MigrateUsersBatchTaskData
                {
                    ActorUserId = currentUser.Id,
                    StartTime = DateTime.UtcNow
                })
            });

            // Caches the new task before publishing, so it is already cached when the message is
            // sent.
            _taskCacheService.UpdateTask(batchTask);

            // Pairs are copied into bus contracts in request order. The caller's ApiContext and id
            // travel with the message.
            _bus.Publish(new MigrateUserDataBatchMessage
            {
                BatchTaskId = batchTask.Id,
                Pairs = request.Pairs.Select(x => new UserDataMigrationPair
                {
                    FromUserId = x.FromUserId,
                    ToUserId = x.ToUserId,
                    Mode = x.Mode
                }).ToList(),
                ActorUserId = currentUser.Id,
                Context = context
            });

            return new MigrateUserDataResponse { TaskId = batchTask.Id };
        }

        public UserDataMigrationBatchStatusResponse GetUserDataMigrationBatchStatus(UserDataMigrationBatchStatusRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            // Access is checked against every user in the batch before the status is built. If the
            // batch has no migrations, the id list is empty and the check passes.
            var batchMigrations = _userDataMigrationsRepository.GetByBatchTaskId(request.BatchTaskId).ToList();
            EnsureUsersAccess(currentUser, batchMigrations.Select(x => x.FromUserId).Concat(batchMigrations.Select(x => x.ToUserId)));

            // BuildBatchStatus reloads the migrations and can persist a terminal status onto the
            // parent batch task, so this read may also write.
            return BuildBatchStatus(request.BatchTaskId);
        }

        /// <summary>
        /// Builds one pair's status from three sources: the migration record, the cached task and
        /// counts from the file history. Missing records give NotFound.
        /// </summary>
        public UserDataMigrationPairStatusResponse GetUserDataMigrationPairStatus(UserDataMigrationPairStatusRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            var migration = _userDataMigrationsRepository.GetByTaskId(request.TaskId)
                ?? throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Object not found");
            EnsureUsersAccess(currentUser, new[] { migration.FromUserId, migration.ToUserId });
            var task = _taskCacheService.GetTask(request.TaskId);
            // Successful and failed file rows are counted separately. Files with no history row
            // yet count in neither, so CompletedFiles + ErrorFiles can be lower than TotalFiles.
            var completedFiles = _userDataFileMigrationHistoryRepository.CountByProcessId(request.TaskId, isSuccess: true);
            var errorFiles = _userDataFileMigrationHistoryRepository.CountByProcessId(request.TaskId, isSuccess: false);
            // The returned set holds only users that still exist and are not deleted. An id absent
            // from it is reported as deleted.
            var existingUserIds = GetExistingUserIds(new List<long> { migration.FromUserId, migration.ToUserId });
            // IsRolledBack is compared with true, so null and false both skip the rolled-back
            // counts further down.
            var isRolledBack = migration.IsRolledBack == true;
            // The error text and code are queried only when at least one file failed. Otherwise
            // they stay null and 0.
            var (errorMessage, errorCode) = errorFiles > 0
                ? _userDataFileMigrationHistoryRepository.GetError(request.TaskId)
                : (null, 0);

            return new UserDataMigrationPairStatusResponse
            {
                TaskId = request.TaskId,
                BatchTaskId = migration.BatchTaskId,
                FromUserId = migration.FromUserId,
                FromUserName = migration.FromUserName,
                FromUserEmail = migration.FromUserEmail,
                FromUserIsDeleted = !existingUserIds.Contains(migration.FromUserId),
                ToUserId = migration.ToUserId,
                ToUserName = migration.ToUserName,
                ToUserEmail = migration.ToUserEmail,
                ToUserIsDeleted = !existingUserIds.Contains(migration.ToUserId),
                Mode = migration.MigrationType,
                Status = task.Status,
                Percent = task.Percent,
                TotalFiles = migration.TotalFiles,
                CompletedFiles = completedFiles,
                ErrorFiles = errorFiles,
                TotalBytes = migration.TotalBytes,
                CompletedBytes = GetCompletedBytes(task.Percent, migration.TotalBytes),
                EndTime = migration.EndTime,
                ErrorMessage = errorMessage,
                ErrorCode = errorCode,
                IsRolledBack = migration.IsRolledBack,
                RolledBackFiles = isRolledBack ? _userDataFileMigrationHistoryRepository.CountRolledBack(request.TaskId) : 0,
                RolledBackBytes = isRolledBack ? _userDataFileMigrationHistoryRepository.SumRolledBackBytes(request.TaskId) : 0
            };
        }

        /// <summary>
        /// Returns one page of per-file results for a pair, optionally only failures, along with
        /// the total row count for the same filter.
        /// </summary>
        public UserDataMigrationPairReportResponse GetUserDataMigrationPairReport(UserDataMigrationPairReportRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            var migration = _userDataMigrationsRepository.GetByTaskId(request.TaskId);
            if (migration == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Object not found");
            }

            EnsureUsersAccess(currentUser, new[] { migration.FromUserId, migration.ToUserId });

            // A zero or negative Limit falls back to 50. Offset is passed through unchanged.
            var limit = request.Limit > 0 ? request.Limit : 50;
            // The count and the page use the same TaskId and OnlyErrors filter, so TotalCount
            // matches the full set being paged.
            var totalCount = _userDataFileMigrationHistoryRepository.CountReport(request.TaskId, request.OnlyErrors);
            var items = _userDataFileMigrationHistoryRepository.GetReport(request.TaskId, request.OnlyErrors, request.Offset, limit)
                .Select(x => new UserDataMigrationPairReportItem
                {
                    DocumentId = x.DocumentId,
                    Name = x.Name,
                    SizeBytes = x.SizeBytes,
                    IsSuccess = x.IsSuccess,
                    IsRolledBack = x.IsRolledBack,
                    ErrorMessage = x.ErrorMessage,
                    ErrorCode = x.ErrorCode
                })
                .ToList();

            return new UserDataMigrationPairReportResponse
            {
                TotalCount = totalCount,
                Items = items
            };
        }

        /// <summary>
        /// Pages through migration pairs filtered by from user, to user, actor and batch. No user
        /// access check is made here.
        /// </summary>
        public UserDataMigrationHistoryResponse GetUserDataMigrationHistory(UserDataMigrationHistoryRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "EmptyParameter");
            }

            // A zero or negative Limit falls back to 10.
            var limit = request.Limit > 0 ? request.Limit : 10;
            var totalCount = _userDataMigrationsRepository.CountHistory(request.FromUserId, request.ToUserId, request.ActorUserId, request.BatchTaskId);
            var migrations = _userDataMigrationsRepository.GetHistory(
                    request.FromUserId, request.ToUserId, request.ActorUserId, request.BatchTaskId, request.Offset, limit)
                .ToList();

            // User existence is looked up once for the whole page instead of per item.
            var existingUserIds = GetExistingUserIds(migrations.Select(x => x.FromUserId).Concat(migrations.Select(x => x.ToUserId)));
            var items = migrations.Select(x => MapHistoryItem(x, existingUserIds)).ToList();

            return new UserDataMigrationHistoryResponse
            {
                TotalCount = totalCount,
                Items = items
            };
        }

        /// <summary>
        /// Cancels one pair. The pair must be known both to the task cache and to the migrations
        /// repository, and the caller must have access to both users.
        /// </summary>
        public void CancelUserDataMigration(CancelUserDataMigrationRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            if (_taskCacheService.GetMigration(request.TaskId) == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Object not found");
            }

            var migration = _userDataMigrationsRepository.GetByTaskId(request.TaskId)
                ?? throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Object not found");
            EnsureUsersAccess(currentUser, new[] { migration.FromUserId, migration.ToUserId });

            // The pair is cancelled whatever its current status. Only the batch variant skips
            // pairs that are already terminal.
            CancelPair(request.TaskId, request.Rollback);
        }

        /// <summary>
        /// Cancels every pair in a batch that has not yet reached a terminal status, optionally
        /// requesting rollback for each one.
        /// </summary>
        public void CancelUserDataMigrationBatch(CancelUserDataMigrationBatchRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            var migrations = _userDataMigrationsRepository.GetByBatchTaskId(request.BatchTaskId)
                .ToList();

            // An unknown batch id yields no migrations and is reported as NotFound rather than
            // silently doing nothing.
            if (migrations.Count == 0)
            {
                throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Object not found");
            }

            // Access to all users is checked before any pair is touched, so a failure leaves the
            // whole batch unchanged.
            EnsureUsersAccess(currentUser, migrations.Select(x => x.FromUserId).Concat(migrations.Select(x => x.ToUserId)));

            foreach (var migration in migrations)
            {
                // The status is read from the cache for each pair. Finished, failed or already
                // cancelled pairs are skipped, so repeating the request does not publish more
                // rollback messages for them.
                var task = _taskCacheService.GetTask(migration.ProcessTaskId);
                if (IsTerminalStatus(task.Status))
                {
                    continue;
                }

                CancelPair(migration.ProcessTaskId, request.Rollback);
            }
        }

        /// <summary>
        /// Marks the pair task CancelledByUser, saves it and then refreshes the cache. With
        /// rollback set, it also calls SetRolledBack with false on the record and publishes
        /// CancelUserDataMigrationMessage. Without rollback, nothing is sent to the bus.
        /// </summary>
        private void CancelPair(long taskId, bool rollback)
        {
            var task = _taskCacheService.GetTask(taskId);
            task.Status = UserTaskStatus.CancelledByUser;
            _taskRepository.Save(task);
            _taskCacheService.UpdateTask(task);

            if (rollback)
            {
                _userDataMigrationsRepository.SetRolledBack(taskId, false);
                _bus.Publish(new CancelUserDataMigrationMessage { TaskId = taskId });
            }
        }

        /// <summary>
        /// Throws NoRights if any user returned for the given ids belongs to a customer the caller
        /// cannot access. Duplicate ids are removed first, and an empty list returns without
        /// querying.
        /// </summary>
        private void EnsureUsersAccess(User currentUser, IEnumerable<long> userIds)
        {
            var ids = userIds.Distinct().ToList();
            if (ids.Count == 0)
            {
                return;
            }

            // Deleted users are not filtered out here, so the scope check also covers users that
            // were deleted after the migration was recorded.
            if (_userService.GetByIds(ids).Any(x => !_customerScopeAccessService.HasAccess(currentUser, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, ERROR_CODES.NoRights, "No rights");
            }
        }

        /// <summary>
        /// CancelledByUser, CancelledBySystem, Finish and Error are terminal. Batch cancel and
        /// parent status syncing rely on this set.
        /// </summary>
        private static bool IsTerminalStatus(UserTaskStatus status) =>
            status is UserTaskStatus.CancelledByUser or UserTaskStatus.CancelledBySystem
                   or UserTaskStatus.Finish or UserTaskStatus.Error;

        /// <summary>
        /// Restarts a pair that has not finished. It sets the task to Working, saves and caches it,
        /// and publishes a single-pair migration message. The response reports how many files are
        /// still pending.
        /// </summary>
        public RetryUserDataMigrationResponse RetryUserDataMigration(RetryUserDataMigrationRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            // The cached migration supplies the Id and TotalFiles used for the retry. The
            // repository record is needed only for the user access check.
            var migration = _taskCacheService.GetMigration(request.TaskId)
                ?? throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Not found");
            var migrationRecord = _userDataMigrationsRepository.GetByTaskId(request.TaskId)
                ?? throw new ApiException(ApiStatusCode.NotFound, ERROR_CODES.ObjectNotFound, "Not found");
            EnsureUsersAccess(currentUser, new[] { migrationRecord.FromUserId, migrationRecord.ToUserId });

            var task = _taskCacheService.GetTask(request.TaskId);
            // A finished pair is not restarted, and the response reports nothing pending. Any
            // other status, including Error, a cancelled state or Working, is restarted.
            if (task.Status == UserTaskStatus.Finish)
            {
                return new RetryUserDataMigrationResponse { Started = false, PendingFiles = 0 };
            }

            var completedFiles = _userDataFileMigrationHistoryRepository.CountByProcessId(request.TaskId, isSuccess: true);
            // Pending files are clamped at zero. For example, TotalFiles 10 with 4 successes gives
            // 6, while 10 with 12 successes gives 0.
            var pendingFiles = Math.Max(migration.TotalFiles - completedFiles, 0);

            task.Status = UserTaskStatus.Working;
            _taskRepository.Save(task);
            _taskCacheService.UpdateTask(task);

            // The message carries the existing task id and migration record id, not a new task.
            // The context comes from the caller making the retry.
            _bus.Publish(new MigrateUserDataMessage
            {
                DataMigrationTaskId = task.Id,
                MigrationRecordId = migration.Id,
                Context = currentUser.ApiContext
            });

            return new RetryUserDataMigrationResponse
            {
                Started = true,
                PendingFiles = pendingFiles
            };
        }

        /// <summary>
        /// Pages through batch ids by actor and status, then builds a full status for each one.
        /// Each build runs per-pair queries and may sync a parent task status.
        /// </summary>
        public UserDataMigrationBatchesResponse GetUserDataMigrationBatches(UserDataMigrationBatchesRequest request, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ERROR_CODES.EmptyParameter, "Empty parameter");
            }

            // A zero or negative Limit falls back to 20.
            var limit = request.Limit > 0 ? request.Limit : 20;
            var statuses = request.Statuses;
            var totalCount = _userDataMigrationsRepository.CountBatches(request.ActorUserId, statuses);
            var batchTaskIds = _userDataMigrationsRepository
                .GetBatchTaskIds(request.ActorUserId, statuses, request.Offset, limit);

            var batches = batchTaskIds.Select(id => BuildBatchStatus(id)).ToList();
            return new UserDataMigrationBatchesResponse
            {
                TotalCount = totalCount,
                Batches = batches
            };
        }

        /// <summary>
        /// Aggregates a batch from its pairs. It sums bytes, derives a combined status and writes
        /// that status to the parent batch task when it is terminal.
        /// </summary>
        private UserDataMigrationBatchStatusResponse BuildBatchStatus(long batchTaskId)
        {
            var migrations = _userDataMigrationsRepository.GetByBatchTaskId(batchTaskId).ToList();
            var existingUserIds = GetExistingUserIds(migrations.Select(x => x.FromUserId).Concat(migrations.Select(x => x.ToUserId)));

            // MapSourceStatus runs cache and history queries for each pair, so the cost grows with
            // the number of pairs.
            var sources = migrations.Select(x => MapSourceStatus(x, existingUserIds)).ToList();
            var totalBytes = sources.Sum(x => x.TotalBytes);
            var completedBytes = sources.Sum(x => x.CompletedBytes);
            // The combined status is derived from the per-pair statuses; see GetBatchStatus for
            // the precedence.
            var status = GetBatchStatus(sources);
            SyncParentBatchTaskStatus(batchTaskId, status);

            return new UserDataMigrationBatchStatusResponse
            {
                BatchTaskId = batchTaskId,
                StartTime = migrations.FastAny()
                    ? migrations.Min(x => x.StartTime)
                    : DateTime.UtcNow,
                Status = status,
                Percent = totalBytes > 0 ? (double)completedBytes / totalBytes * 100 : 0,
                TotalBytes = totalBytes,
                CompletedBytes = completedBytes,
                Sources = sources
            };
        }

        /// <summary>
        /// Copies a terminal combined status onto the parent batch task. Non-terminal statuses such
        /// as Working or Unknown are never written, so the parent keeps its Running status until
        /// all pairs settle.
        /// </summary>
        private void SyncParentBatchTaskStatus(long batchTaskId, UserTaskStatus status)
        {
            if (!IsTerminalStatus(status))
            {
                return;
            }

            var parentTask = _taskCacheService.GetTask(batchTaskId);
            // Skipping an unchanged status avoids a repository write and cache update on every
            // status read.
            if (parentTask == null || parentTask.Status == status)
            {
                return;
            }

            parentTask.Status = status;
            _taskRepository.Save(parentTask);
            _taskCacheService.UpdateTask(parentTask);
        }

        /// <summary>
        /// Builds one pair's entry for the batch view. It uses the same sources as the pair status
        /// endpoint but without emails or rollback counts.
        /// </summary>
        private UserDataMigrationSourceStatus MapSourceStatus(UserDataMigrationModel migration, HashSet<long> existingUserIds)
        {
            var task = _taskCacheService.GetTask(migration.ProcessTaskId);
            var completedFiles = _userDataFileMigrationHistoryRepository.CountByProcessId(migration.ProcessTaskId, isSuccess: true);
            var errorFiles = _userDataFileMigrationHistoryRepository.CountByProcessId(migration.ProcessTaskId, isSuccess: false);
            var (errorMessage, errorCode) = errorFiles > 0
                ? _userDataFileMigrationHistoryRepository.GetError(migration.ProcessTaskId)
                : (null, 0);

            return new UserDataMigrationSourceStatus
            {
                TaskId = migration.ProcessTaskId,
                FromUserId = migration.FromUserId,
                FromUserName = migration.FromUserName,
                FromUserIsDeleted = !existingUserIds.Contains(migration.FromUserId),
                ToUserId = migration.ToUserId,
                ToUserName = migration.ToUserName,
                ToUserIsDeleted = !existingUserIds.Contains(migration.ToUserId),
                Mode = migration.MigrationType,
                Status = task.Status,
                Percent = task.Percent,
                TotalFiles = migration.TotalFiles,
                CompletedFiles = completedFiles,
                ErrorFiles = errorFiles,
                TotalBytes = migration.TotalBytes,
                CompletedBytes = GetCompletedBytes(task.Percent, migration.TotalBytes),
                EndTime = migration.EndTime,
                ErrorMessage = errorMessage,
                ErrorCode = errorCode,
                IsRolledBack = migration.IsRolledBack
            };
        }

        /// <summary>
        /// Builds a history row from the stored record plus the live status and percent from the
        /// cache.
        /// </summary>
        private UserDataMigrationHistoryItem MapHistoryItem(UserDataMigrationModel migration, HashSet<long> existingUserIds)
        {
            var task = _taskCacheService.GetTask(migration.ProcessTaskId);
            return new UserDataMigrationHistoryItem
            {
                TaskId = migration.ProcessTaskId,
                BatchTaskId = migration.BatchTaskId,
                FromUserId = migration.FromUserId,
                FromUserName = migration.FromUserName,
                FromUserIsDeleted = !existingUserIds.Contains(migration.FromUserId),
                ToUserId = migration.ToUserId,
                ToUserName = migration.ToUserName,
                ToUserIsDeleted = !existingUserIds.Contains(migration.ToUserId),
                Mode = migration.MigrationType,
                ActorUserId = migration.ActorUserId,
                TotalFiles = migration.TotalFiles,
                TotalBytes = migration.TotalBytes,
                StartTime = migration.StartTime,
                EndTime = migration.EndTime,
                Status = task.Status,
                Percent = task.Percent
            };
        }

        /// <summary>
        /// Returns the subset of the given ids whose users exist and are not deleted. Duplicates
        /// are removed first, and an empty input gives an empty set without a service call.
        /// </summary>
        private HashSet<long> GetExistingUserIds(IEnumerable<long> userIds)
        {
            var ids = userIds.Distinct().ToList();
            if (ids.Count == 0)
            {
                return new HashSet<long>();
            }

            return _userService.GetByIds(ids).Where(x => x.Status != UserStatus.Deleted)
                .Select(x => x.Id)
                .ToHashSet();
        }

        /// <summary>
        /// Estimates bytes from a percent. For example, 37.5 percent of 1000 bytes rounds to 375. A
        /// total of zero or less always gives 0.
        /// </summary>
        private static long GetCompletedBytes(double percent, long totalBytes)
        {
            if (totalBytes <= 0)
            {
                return 0;
            }

            // Math.Round uses banker's rounding, so 50 percent of 5 bytes (2.5) gives 2.
            return (long)Math.Round(percent / 100 * totalBytes);
        }

        /// <summary>
        /// Combines pair statuses by precedence: any Unknown, Created or Working pair keeps the
        /// batch Working. Otherwise Error beats CancelledByUser, which beats CancelledBySystem, and
        /// Finish is returned only when every pair finished. For example, [Finish, Error,
        /// CancelledByUser] gives Error. An empty list gives Unknown.
        /// </summary>
        private static UserTaskStatus GetBatchStatus(List<UserDataMigrationSourceStatus> sources)
        {
            if (!sources.FastAny())
            {
                return UserTaskStatus.Unknown;
            }

            if (sources.Any(x => x.Status is UserTaskStatus.Unknown or UserTaskStatus.Created or UserTaskStatus.Working))
            {
                return UserTaskStatus.Working;
            }

            if (sources.Any(x => x.Status == UserTaskStatus.Error))
            {
                return UserTaskStatus.Error;
            }

            if (sources.Any(x => x.Status == UserTaskStatus.CancelledByUser))
            {
                return UserTaskStatus.CancelledByUser;
            }

            if (sources.Any(x => x.Status == UserTaskStatus.CancelledBySystem))
            {
                return UserTaskStatus.CancelledBySystem;
            }

            return UserTaskStatus.Finish;
        }

        /// <summary>
        /// Rejects three request shapes with code 51027 before any user lookup: a pair whose from
        /// and to are the same user, the same from/to pair listed twice whatever its mode, and one
        /// user moved to several receivers.
        /// </summary>
        private static void ValidatePairs(List<UserDataMigrationPairRequest> pairs)
        {
            var hasSelfPair = pairs.Any(x => x.FromUserId == x.ToUserId);
            if (hasSelfPair)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    "FromUserId и ToUserId не могут совпадать в одной паре");
            }

            var duplicateExactPair = pairs.GroupBy(x => new { x.FromUserId, x.ToUserId })
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicateExactPair != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    $"Пара FromUserId={duplicateExactPair.Key.FromUserId}, ToUserId={duplicateExactPair.Key.ToUserId} указана в запросе более одного раза");
            }

            // Перенос (Move) с одного FromUserId допускается только на одного получателя;
            // для нескольких получателей используется режим Copy.
            var duplicateMoveFromUser = pairs
                .Where(x => x.Mode == MigrationMode.Move)
                .GroupBy(x => x.FromUserId)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicateMoveFromUser != null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    $"Перенос (Move) для FromUserId={duplicateMoveFromUser.Key} указан нескольким получателям — " +
                    "разрешён только один получатель на пару, для нескольких получателей используйте режим Copy");
            }
        }
    }
}
