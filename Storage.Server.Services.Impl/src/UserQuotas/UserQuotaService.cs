/*
 * Keeps user storage quotas, their links to users and roles, and tenant-wide size limits, and
 * decides which storage each user's files belong in. All quota rows are read into an in-memory
 * list and dictionary on first use, and each write through this service reloads them. A write that
 * may move a user to another storage first resolves the user's storage, then writes the change
 * inside a transaction, then resolves the storage again. If the two differ, it cancels older
 * migrations and saves a migration task before committing. The task is published on the message
 * bus only after the commit. Quota checks combine tenant usage, user metrics and the customer's
 * quota rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Contracts.Messages.Migration;
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using TenantQuotaState = Storage.Server.Contracts.Payments.Repositories.TenantQuotaState;

namespace Storage.Server.Services.Impl.UserQuotas
{
    /// <summary>
    /// Implements IUserQuotaService and IDisposable. Disposal releases only the customer metrics
    /// cache that the constructor creates itself.
    /// </summary>
    public sealed class UserQuotaService : IUserQuotaService, IDisposable
    {
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly ITransactionalSessionProvider _transactionProvider;
        private readonly IFileUploadPolicyRepository _policyRepository;
        private readonly IQuotaFileGroupsRepository _quotaFileGroupsRepository;
        private readonly ITenantQuotaRepository _tenantQuotaRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserRepository _userRepository;
        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IStorageConfigurationRepository _storageConfigurationRepository;
        private readonly ITaskRepository _taskRepository;
        private readonly IBusManager _busManager;
        private readonly ILogger<UserQuotaService> _logger;

        /// <summary>
        /// All quota rows, loaded by Init. A write through this service swaps in a new list; the
        /// old list is never changed in place.
        /// </summary>
        private List<UserQuota> _quotas;
        /// <summary>
        /// The same quotas as _quotas, keyed by Id. Init builds it from the same load, so it always
        /// matches the list.
        /// </summary>
        private Dictionary<long, UserQuota> _quotasDic;

        /// <summary>
        /// Per-user metrics cache supplied by the caller. The quota-changing methods set a user's
        /// entry to null so the next GetUserMetrics reads the repository again.
        /// </summary>
        private readonly ICache<long, UserMetrics> _metricsCache;
        /// <summary>
        /// Tenant usage cache, created and disposed by this class. GetCustomerQuotaInternal stores
        /// entries here with the argument 5.
        /// </summary>
        private readonly Cache<int, CustomerQuotaMetrics> _customerMetricsCache;

        /// <summary>
        /// Loads the quota list on first read, so callers never see null here.
        /// </summary>
        private List<UserQuota> Quotas
        {
            get { if (_quotas == null) Init(); return _quotas; }
        }

        /// <summary>
        /// Lazily loaded like Quotas. Get forces a reload when an id is missing.
        /// </summary>
        private Dictionary<long, UserQuota> QuotasDic
        {
            get { if (_quotasDic == null) Init(); return _quotasDic; }
        }

        /// <summary>
        /// Uses double-checked locking. With forse set, the data is re-read from the repository
        /// even if it is already loaded; Add, Update, Delete and Get use this after writes or on a
        /// cache miss.
        /// </summary>
        private void Init(bool forse = false)
        {
            if (_quotas == null || forse)
            {
                lock (_sync)
                {
                    // Checked again inside the lock so that, when threads race on first load, only
                    // the first one queries the repository.
                    if (_quotas == null || forse)
                    {
                        var quotas = _userQuotasRepository.GetAll().ToList();
                        // ToDictionary throws if the repository returns two quotas with the same
                        // Id.
                        _quotasDic = quotas.ToDictionary(x => x.Id);
                        // The dictionary is assigned before the list, and the list is the field
                        // the outer check tests.
                        _quotas = quotas;
                    }
                }
            }
        }

        /// <summary>
        /// Lock object for Init. Field initializers run before the constructor body, so it exists
        /// before the first Init call.
        /// </summary>
        private object _sync = new object();

        #region .ctor

        public UserQuotaService(
            IUserQuotasRepository userQuotasRepository,
            ICache<long, UserMetrics> metricsCache,
            ITenantQuotaRepository tenantQuotaRepository,
            IMessageSettingsService messageSettingsService,
            IUserRepository userRepository,
            IQuotaRelationsRepository quotaRelationsRepository,
            ICustomerSettingsService customerSettingsService,
            ITransactionalSessionProvider transactionProvider,
            IFileUploadPolicyRepository policyRepository,
            IQuotaFileGroupsRepository quotaFileGroupsRepository,
            IStorageConfigurationRepository storageConfigurationRepository,
            ITaskRepository taskRepository,
            IBusManager busManager,
            ILogger<UserQuotaService> logger)
        {
            _userQuotasRepository = userQuotasRepository;
            _metricsCache = metricsCache;
            // Unlike the injected user metrics cache, this cache is owned here, which is why
            // Dispose releases it.
            _customerMetricsCache = new Cache<int, CustomerQuotaMetrics>();
            _tenantQuotaRepository = tenantQuotaRepository;
            _messageSettingsService = messageSettingsService;
            _userRepository = userRepository;
            _quotaRelationsRepository = quotaRelationsRepository;
            _customerSettingsService = customerSettingsService;
            _transactionProvider = transactionProvider;
            _policyRepository = policyRepository;
            _quotaFileGroupsRepository = quotaFileGroupsRepository;
            _storageConfigurationRepository = storageConfigurationRepository;
            _taskRepository = taskRepository;
            _busManager = busManager;
            _logger = logger;
        }

        #endregion

        #region IUserQuotaService

        /// <inheritdoc />
        public async Task<IEnumerable<CounterContainer<UserQuota>>> GetQuotaFilterAsync(IEnumerable<int> customerIds, int count, int offset, string query, bool calcUsers = false, string sortBy = null, string sortDirection = null, string culture = null)
        {
            // The customer ids are materialized once before the repository call.
            var customers = customerIds.ToList();
            var quotas = await _userQuotasRepository.GetListAsync(customers, count, offset, query, sortBy, sortDirection).ConfigureAwait(false);
            // Each name is localized into a copy, so the entities in the result are never the
            // cached quota objects when a translation applies.
            var quotasList = quotas.Select(x => new CounterContainer<UserQuota>()
            {
                Entity = WithLocalizedName(x, culture)
            }).ToList();

            // User counts are only loaded on request; otherwise Count keeps its default value.
            if (!calcUsers) return quotasList;

            var idsOfQuota = quotasList.Select(x => x.Entity.Id).ToList();
            // One grouped query returns the count for every quota on this page. The array is
            // searched per quota below.
            var resultOfQuaotaCount = (await _quotaRelationsRepository.GetRelationsCountAsync(idsOfQuota).ConfigureAwait(false)).ToArray();
            if (resultOfQuaotaCount.FastAny())
            {
                // A quota with no counted relations gets 0. For example, counts [{Entity:4,
                // Count:3}] over quotas 4 and 7 give 3 and 0.
                foreach (var quota in quotasList)
                    quota.Count = resultOfQuaotaCount.FirstOrDefault(x => x.Entity == quota.Entity.Id)?.Count ?? 0;
            }

            return quotasList;
        }

        /// <inheritdoc />
        public UserQuota Add(UserQuota quota, long[] policyIds = null, List<long> fileGroupIds = null)
        {
            // Validation runs before the default flag is set and before anything is written, so a
            // rejected storage leaves no rows behind.
            ArgumentNullException.ThrowIfNull(quota, nameof(quota));
            ValidateStorage(quota);
            // The first quota created for a customer becomes its default. This check reads the
            // in-memory list, not the database. A quota with no CustomerId is never made default
            // here.
            if (quota.CustomerId.HasValue && Quotas.FirstOrDefault(x => x.CustomerId.HasValue && x.CustomerId.Value == quota.CustomerId.Value && x.IsDefault) == null)
                quota.IsDefault = true;

            UserQuota result;
            // The quota row, its upload-policy assignments and its file groups are committed
            // together. If any of them throws, the session is disposed without a commit.
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                result = _userQuotasRepository.Add(quota);
                // A null argument leaves assignments as they are. An empty array is still passed
                // to the repository.
                if (policyIds != null) _policyRepository.SetAssignments(result.Id, policyIds);
                if (fileGroupIds != null) _quotaFileGroupsRepository.SetQuotaFileGroups(result.Id, fileGroupIds);
                session.Commit();
            }
            // The cache is reloaded only after the commit, so it never shows a quota that was
            // rolled back.
            Init(true);
            return result;
        }

        /// <inheritdoc />
        public void Delete(long id)
        {
            // No transaction and no migration here. The cache is reloaded so Get and GetDefault
            // stop returning the deleted quota.
            _userQuotasRepository.Delete(id);
            Init(true);
        }

        /// <inheritdoc />
        public UserQuota Get(long id, string culture = null)
        {
            // On a miss, all quotas are reloaded once, which picks up rows added by other
            // instances. An id that does not exist triggers a full reload on every call.
            if (!QuotasDic.ContainsKey(id)) Init(true);
            // Returns null for an unknown id, never an exception.
            return QuotasDic.TryGetValue(id, out var quota) ? WithLocalizedName(quota, culture) : null;
        }

        /// <inheritdoc />
        public UserQuota Update(UserQuota quota, long[] policyIds = null, List<long> fileGroupIds = null)
        {
            ArgumentNullException.ThrowIfNull(quota, nameof(quota));
            UserTask migrationProcess = null;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                // The stored row is read inside the transaction. It is the basis for the customer
                // check and for the old storage value.
                var current = _userQuotasRepository.GetById(quota.Id)
                    ?? throw new ApiException(ApiStatusCode.NotFound, 57004, ErrorsVoc.NotFoundQuota);
                // The stored customer always wins over the incoming one, so an update cannot move
                // a quota to another customer. ValidateStorage depends on this value, which is why
                // it runs afterwards.
                quota.CustomerId = current.CustomerId;
                ValidateStorage(quota);
                // Under the SummaryStorage rule the repository is asked whether giving this quota
                // the requested storage conflicts with other quotas. A customer with no settings,
                // or a null StorageId, skips the check.
                if (quota.StorageId != null
                    && _customerSettingsService.Get(quota.CustomerId ?? 0)?.QuotaRules == QuotaRules.SummaryStorage
                    && _quotaRelationsRepository.HasSummaryStorageConflictForQuota(quota.Id, quota.StorageId.Value))
                {
                    throw new ApiException(ApiStatusCode.InvalidData, 57012, ErrorsVoc.ConflictingSummaryStorages);
                }

                // Both sides are resolved through the fallback chain. A quota that simply drops
                // its explicit StorageId but keeps the same effective storage therefore starts no
                // migration.
                var previousStorageId = ResolveStorageId(current);
                var newStorageId = ResolveStorageId(quota);
                _userQuotasRepository.Update(quota);
                if (policyIds != null) _policyRepository.SetAssignments(quota.Id, policyIds);
                if (fileGroupIds != null) _quotaFileGroupsRepository.SetQuotaFileGroups(quota.Id, fileGroupIds);
                // Example: the old quota has no storage and the customer default is 3; the new
                // quota sets StorageId 5. Then 3 != 5, so a quota-wide migration from 3 to 5 is
                // queued.
                if (previousStorageId != newStorageId)
                {
                    // Pending migrations for this quota are cancelled in the same transaction as
                    // the new task, so at most one migration for the quota is live after the
                    // commit.
                    _taskRepository.CancelQuotaMigrations(quota.Id);
                    migrationProcess = _taskRepository.Save(new UserTask
                    {
                        Type = UserTaskType.MigrateQuotaStorage,
                        Status = UserTaskStatus.Created,
                        UserId = -1L,
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData
                        {
                            QuotaId = quota.Id,
                            CustomerId = quota.CustomerId ?? 0,
                            SourceStorageId = previousStorageId,
                            TargetStorageId = newStorageId
                        })
                    });
                }
                // If the commit does not happen, the quota change and the migration task are
                // discarded together.
                session.Commit();
            }
            Init(true);
            // Publishing waits until after the commit and the cache reload, so the consumer can
            // find the committed task and the new quota.
            if (migrationProcess != null) PublishMigration(migrationProcess.Id);
            return quota;
        }

        /// <summary>
        /// Chooses the explicit quota storage first, then the customer's configured storage, and
        /// finally the system default storage. The last step blocks on an async repository call. A
        /// quota with no CustomerId goes straight from its own StorageId to the default.
        /// </summary>
        private long ResolveStorageId(UserQuota quota) => quota.StorageId
            ?? (quota.CustomerId.HasValue ? _customerSettingsService.Get(quota.CustomerId.Value)?.Storage?.Id : null)
            ?? _storageConfigurationRepository.GetDefaultAsync().GetAwaiter().GetResult().Id;

        /// <summary>
        /// Publish failures are logged and swallowed. The saved task then stays in Created status
        /// until something publishes it again.
        /// </summary>
        private void PublishMigration(long taskId)
        {
            try { _busManager.Publish(new MigrateQuotaStorageMessage { TaskId = taskId }); }
            catch (Exception e) { _logger.LogWarning(e, "Не удалось опубликовать перенос квоты: TaskId={TaskId}", taskId); }
        }

        /// <summary>
        /// Re-queues a migration either for a whole quota or, when userId is given, for one user. A
        /// quotaId of 0 or less is allowed only together with a userId. Returns the new task id.
        /// </summary>
        public long RestartStorageMigration(long quotaId, long? userId = null)
        {
            var quota = quotaId > 0 ? _userQuotasRepository.GetById(quotaId) : null;
            // Without a quota and without a user there is nothing to migrate.
            if (quota == null && userId == null) throw new ApiException(ApiStatusCode.NotFound, 57004, ErrorsVoc.NotFoundQuota);
            if (quota != null) ValidateStorage(quota);
            var customerId = quota?.CustomerId ?? 0;
            // With a quota only, the target is the quota's resolved storage. The user branch below
            // replaces it.
            long storageId = quota != null ? ResolveStorageId(quota) : 0;
            if (userId != null)
            {
                var targetUser = _userRepository.Get(userId.Value) ?? throw new ApiException(ApiStatusCode.NotFound, 51001, ErrorsVoc.ObjectNotFound);
                // A user from another customer than the quota's is rejected. When no quota was
                // found, customerId is 0 and any user is accepted.
                if (customerId != 0 && targetUser.CustomerId != customerId) throw new ApiException(ApiStatusCode.UserUnauthorized, 51006, ErrorsVoc.NoRights);
                customerId = targetUser.CustomerId;
                // A single user's target is their effective storage: role quotas first, then their
                // own quota, then the customer fallback chain. It is not necessarily the given
                // quota's storage.
                storageId = GetStorageId(targetUser) ?? ResolveStorageId(new UserQuota { CustomerId = targetUser.CustomerId });
            }
            UserTask process;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                // A user restart cancels only that user's pending migrations; a quota restart
                // cancels the quota's pending migrations.
                if (userId != null) _taskRepository.CancelUserQuotaMigrations(userId.Value);
                else _taskRepository.CancelQuotaMigrations(quotaId);
                // No SourceStorageId is recorded here, unlike the migrations created by Update.
                process = _taskRepository.Save(new UserTask
                {
                    Type = UserTaskType.MigrateQuotaStorage,
                    Status = UserTaskStatus.Created,
                    UserId = -1L,
                    Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData
                    {
                        QuotaId = quotaId,
                        CustomerId = customerId,
                        TargetStorageId = storageId,
                        SingleUserId = userId
                    })
                });
                session.Commit();
            }
            PublishMigration(process.Id);
            return process.Id;
        }

        /// <summary>
        /// Requires an explicit storage to exist and be enabled. A storage that is not the default
        /// and has an owner (OwnerId not 0) must belong to the quota's customer. A null StorageId
        /// or a null CustomerId skips the owner check.
        /// </summary>
        private void ValidateStorage(UserQuota quota)
        {
            if (quota.StorageId == null) return;
            var storage = _storageConfigurationRepository.GetStorageConfigurationById(quota.StorageId.Value);
            if (storage == null || !storage.IsEnabled) throw new ApiException(ApiStatusCode.InvalidData, "Storage is unavailable");
            // The default storage, an ownerless storage or a global quota are accepted once the
            // storage is enabled.
            if (storage.IsDefault || storage.OwnerId == 0 || quota.CustomerId == null) return;
            var owner = _userRepository.GetByIds(new[] { storage.OwnerId }).FirstOrDefault();
            // An owner with CustomerId 0 is accepted for any customer. A missing owner or an owner
            // from another customer gives NoRights.
            if (owner == null || (owner.CustomerId != 0 && owner.CustomerId != quota.CustomerId.Value)) throw new ApiException(ApiStatusCode.UserUnauthorized, 51006, ErrorsVoc.NoRights);
        }

        /// <summary>
        /// Counts the quotas that the matching list query can page over. The customer ids are
        /// materialized before the call.
        /// </summary>
        public Task<int> GetCountAsync(IEnumerable<int> customers, string query = "") => _userQuotasRepository.GetListCountAsync(customers.ToList(), query);

        /// <inheritdoc />
        public UserMetricsSummary GetUserMetrics(long userId, int customerId, string culture = null)
        {
            // On a cache hit, the quota part is still resolved again through FillMetricsResult,
            // because only the raw metrics are cached.
            var metrics = _metricsCache[userId];
            if (metrics != null) return FillMetricsResult(metrics, culture);
            metrics = _userQuotasRepository.GetMetricsByUser(userId);
            // A user without a metrics row gets an empty one saved right away, so later calls find
            // a stored row.
            if (metrics == null)
            {
                metrics = new UserMetrics { UserId = userId };
                metrics = _userQuotasRepository.SaveMetrics(metrics);
            }
            var result = FillMetricsResult(metrics, culture);
            // The entry is stored after the summary is built. The quota-changing methods clear it
            // by setting null.
            _metricsCache.SetValue(userId, metrics);
            return result;
        }

        /// <summary>
        /// Формирует общий объект - сводный по метрикам пользователя
        /// </summary>
        /// <param name="metrics">Метрики</param>
        /// <returns>Свойства конечного объекта сервиса</returns>
        private UserMetricsSummary FillMetricsResult(UserMetrics metrics, string culture = null)
        {
            // Only the user's direct relation is used here; role quotas do not appear in Quota.
            // With no relation, Quota stays null.
            var result = new UserMetricsSummary { Metrics = metrics };
            // Задаём настройки квоты. Вначале пытаемся получить явную связь из метрик пользователя. Если связи нет, то получаем назначенные квоты через связь
            var quotaId = _quotaRelationsRepository.GetByEntityId(EntityTypes.User, metrics.UserId)?.QuotaId;
            // The quota comes from the cached dictionary and is localized for the requested
            // culture.
            if (quotaId != null)
                result.Quota = Get(quotaId.Value, culture);
            return result;
        }

        /// <summary>
        /// Возвращает копию квоты с локализованным именем <see cref="UserQuota.Name"/> под
        /// <paramref name="culture"/>; если локализация не требуется (<paramref name="culture"/>
        /// пусто, <paramref name="quota"/> null) или имя системное и перевод не найден — вернёт исходную квоту.
        /// </summary>
        /// <remarks>
        /// Имя квоты хранится в БД на языке создания ("Базовый"/"Расширенный") и не меняется
        /// при смене культуры, поэтому локализация выполняется на чтении. Новая копия (а не
        /// мутация кэшируемой квоты) защищает общий кэш <see cref="_quotasDic"/> от изменения.
        /// </remarks>
        /// <param name="quota">Квота либо null</param>
        /// <param name="culture">Культура, напр. "ru-RU"; пусто — без локализации</param>
        /// <returns>Локализованная копия, либо <paramref name="quota"/> без изменений (или null)</returns>
        private static UserQuota WithLocalizedName(UserQuota quota, string culture)
        {
            // Returns the same instance when no translation applies, so callers must not change
            // the result: it may be the shared cached object.
            if (quota == null || string.IsNullOrEmpty(culture)) return quota;
            var localized = QuotaNameLocalizer.Localize(quota.Name, culture);
            if (localized == quota.Name) return quota;
            // The copy carries Id, Name, Size, CustomerId, IsDefault and StorageId.
            return new UserQuota
            {
                Id = quota.Id,
                Name = localized,
                Size = quota.Size,
                CustomerId = quota.CustomerId,
                IsDefault = quota.IsDefault,
                StorageId = quota.StorageId
            };
        }

        /// <inheritdoc />
        public UserQuota GetDefault(int customerId) => Quotas.FirstOrDefault(x => x.CustomerId == customerId && x.IsDefault);

        /// <inheritdoc />
        public long? GetStorageId(User user)
        {
            // Returns null when no storage can be chosen; callers then fall back to
            // ResolveStorageId.
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Вначале опрашиваем групповые квоты, так как они имеют приоритет, и назначение личной квоты не определяет её использование.
            var rolesIds = user.Roles?.Select(role => role.Id).ToList();
            // A user with no roles, or a null role list, goes straight to the user-level lookup.
            var relatedQuotas = rolesIds?.Count > 0
                ? _quotaRelationsRepository.GetQuotaList(EntityTypes.Role, rolesIds).ToList()
                : new List<UserQuotaWithRelation>();
            if (relatedQuotas.Count > 0)
            {
                // Customers without settings use MinQuota.
                var quotaRule = _customerSettingsService.Get(user.CustomerId)?.QuotaRules ?? QuotaRules.MinQuota;
                if (quotaRule == QuotaRules.SummaryStorage)
                {
                    // Under SummaryStorage, a storage is chosen only if every role quota that has
                    // one agrees. For example, storages 3, 3 and none give 3; storages 3 and 5
                    // give null.
                    var storageIds = relatedQuotas
                        .Where(quota => quota.StorageId.HasValue)
                        .Select(quota => quota.StorageId!.Value)
                        .Distinct()
                        .ToArray();
                    return storageIds.Length == 1 ? storageIds[0] : null;
                }

                // MaxQuota takes the smallest quota; any other rule takes the largest. Ties go to
                // the lower Id. For example, sizes 10 (Id 2) and 20 (Id 1) give Id 2's storage
                // under MaxQuota and Id 1's otherwise. That quota's StorageId may be null.
                return quotaRule == QuotaRules.MaxQuota
                    ? relatedQuotas.OrderBy(quota => quota.Size).ThenBy(quota => quota.Id).First().StorageId
                    : relatedQuotas.OrderByDescending(quota => quota.Size).ThenBy(quota => quota.Id).First().StorageId;
            }
            // Если квот у групп нет, применяем метрики и связи пользователя.
            var quotaId = _quotaRelationsRepository.GetByEntityId(EntityTypes.User, user.Id)?.QuotaId;
            // Without a direct relation, the customer's default quota supplies the storage.
            if (quotaId == null)
                return _userQuotasRepository.GetDefaultByCustomer(user.CustomerId)?.StorageId;
            return _userQuotasRepository.GetById(quotaId.Value)?.StorageId;
        }

        /// <inheritdoc />
        public void SetUserQuota(long userId, long quotaId)
        {
            // The user and the quota must both exist. A quota with no CustomerId can be given to a
            // user of any customer.
            var user = _userRepository.Get(userId) ?? throw new ApiException(ApiStatusCode.NotFound, 51001, ErrorsVoc.ObjectNotFound);
            var quota = _userQuotasRepository.GetById(quotaId) ?? throw new ApiException(ApiStatusCode.NotFound, 57004, ErrorsVoc.NotFoundQuota);
            if (quota.CustomerId != null && quota.CustomerId != user.CustomerId) throw new ApiException(ApiStatusCode.UserUnauthorized, 51006, ErrorsVoc.NoRights);
            ValidateStorage(quota);
            // The storage is resolved before the write and again after it. Only a difference
            // between the two creates a migration.
            var previousStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
            UserTask process = null;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                // The repository assignment and the migration task share one transaction.
                _userQuotasRepository.SetUserQuota(quotaId, userId);
                var newStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
                if (previousStorageId != newStorageId)
                {
                    // Replaces any pending migration for this user.
                    _taskRepository.CancelUserQuotaMigrations(userId);
                    process = _taskRepository.Save(BuildMigrationRequest(quotaId, user.CustomerId, previousStorageId, newStorageId, userId));
                }
                session.Commit();
            }
            // Cleared after the commit so the next metrics read shows the new quota.
            _metricsCache.SetValue(userId, null);
            if (process != null) PublishMigration(process.Id);
        }

        /// <inheritdoc />
        public void SetUserQuotaRelation(long userId, long quotaId, bool update)
        {
            var user = _userRepository.Get(userId) ?? throw new ApiException(ApiStatusCode.NotFound, 51001, ErrorsVoc.ObjectNotFound);
            var quota = _userQuotasRepository.GetById(quotaId) ?? throw new ApiException(ApiStatusCode.NotFound, 57004, ErrorsVoc.NotFoundQuota);
            // Stricter than SetUserQuota: the customers must match exactly, so a quota with no
            // CustomerId is rejected for every user.
            if (quota.CustomerId != user.CustomerId) throw new ApiException(ApiStatusCode.UserUnauthorized, 51006, ErrorsVoc.NoRights);
            ValidateStorage(quota);
            var previousStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
            UserTask process = null;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                // update replaces the user's existing relation; otherwise a new relation is added.
                if (update) _quotaRelationsRepository.Update(userId, EntityTypes.User, quotaId);
                else _quotaRelationsRepository.Add(userId, EntityTypes.User, quotaId);
                // Role quotas take priority in GetStorageId. A new direct relation therefore
                // starts a migration only for users without role quotas, or when it changes the
                // default fallback.
                var newStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
                if (previousStorageId != newStorageId)
                {
                    _taskRepository.CancelUserQuotaMigrations(userId);
                    process = _taskRepository.Save(BuildMigrationRequest(quotaId, user.CustomerId, previousStorageId, newStorageId, userId));
                }
                session.Commit();
            }
            _metricsCache.SetValue(userId, null);
            if (process != null) PublishMigration(process.Id);
        }

        /// <inheritdoc />
        public void SetDefaultCustomerQuota(long userId, int customerId)
        {
            // Uses the cached list. Nothing happens if the customer has no default quota. No
            // migration is created and the metrics cache is not cleared.
            var quota = Quotas.FirstOrDefault(x => x.CustomerId == customerId && x.IsDefault);
            if (quota != null)
                _userQuotasRepository.SetUserQuota(quota.Id, userId);
        }

        /// <inheritdoc />
        public CustomerQuotaInfo GetCustomerQuota(Customer customer, bool calcMetrics = true)
        {
            ArgumentNullException.ThrowIfNull(customer, nameof(customer));

            // A CustomerQuotaInfo is built for the customer; UsedSize and QuotaSize end up in
            // bytes.
            var res = new CustomerQuotaInfo { CustomerId = customer.Id };
            // The first tenant quota row is used if there are several.
            var quota = _tenantQuotaRepository.GetTariffByTenantId(customer.Id).FirstOrDefault();
            // если квоты в БД нет - создадим ее, чтобы в последствии ее можно было использовать
            if (quota == null)
            {
                // A missing tenant quota is created with MaxTotalSize 0, so later reads and
                // SetCustomerQuota find a row. The fields match the row SetCustomerQuota creates,
                // except for the size.
                quota = new TenantQuota
                {
                    Name = customer.Alias,
                    ActiveUsers = 0,
                    MaxFileSize = 100,
                    MaxTotalSize = 0,
                    Visible = TenantQuotaState.Visible,
                    TenantId = customer.Id,
                    Price = 0,
                    TotalPrice = 0,
                    TariffId = -1,
                    Stamp = DateTime.UtcNow.AddYears(100),
                    Quantity = 100,
                    Comment = "Pack quota",
                    CreateOn = DateTime.UtcNow
                };
                _tenantQuotaRepository.Save(quota);
            }
            
            // Usage is loaded when asked for, or when there is a limit to compare it with. With
            // calcMetrics false and no limit, UsedSize keeps its default. Missing metrics count as
            // 0 used.
            if (calcMetrics || quota.MaxTotalSize > 0)
                res.UsedSize = 1024 * (GetCustomerQuotaInternal(customer.Id)?.UsedMemory ?? 0);
            
            // MaxTotalSize is in megabytes. It is widened to long before the multiplication so it
            // does not overflow int. For example, 5120 MB gives 5368709120 bytes.
            res.QuotaSize = ((long)quota.MaxTotalSize) * 1024 * 1024;
            // The name comes from the tenant quota row, which is the customer alias when this
            // method created the row.
            res.Name = quota.Name;
            return res;
        }

        /// <summary>
        /// Возвращает метрики клиента из таблицы quota_customers_usage, просчитывающей метрики по клиентам с задержкой
        /// </summary>
        /// <param name="customerId">Идентификатор клиента</param>
        /// <returns>Метрики клиента, null - если выполнение запроса было не успешным</returns>
        private CustomerQuotaMetrics GetCustomerQuotaInternal(int customerId)
        {
            // Usage is taken from the cache when present; otherwise it is read from the
            // repository.
            var metrics = _customerMetricsCache[customerId];
            if (metrics == null)
            {
                metrics = _userQuotasRepository.GetMetricsByCustomer(customerId);
                // Only successful reads are cached. A null result is queried again on the next
                // call.
                if (metrics != null)
                    _customerMetricsCache.SetValue(customerId, metrics, 5);
            }

            return metrics;
        }

        /// <inheritdoc />
        public void SetCustomerQuota(Customer customer, long quotaSize)
        {
            ArgumentNullException.ThrowIfNull(customer, nameof(customer));
            // Tenant limits cannot be set on SaaS installations.
            if (MessageSettingsHelper.IsSaas(_messageSettingsService))
            {
                throw new ApiException(ApiStatusCode.InvalidData, 55005, ErrorsVoc.NoPackInstance);
            }

            // т.к. в БД значение указано, как integer, а размер хранится в МБ, то проверяем размер, чтобы не вызвать ошибку в БД
            var quotaGigabytes = quotaSize >> 30;
            // The size is stored as an int number of megabytes. Limiting whole gibibytes to
            // Int32.MaxValue >> 10 = 2097151 keeps quotaSize >> 20 at most 2097151 × 1024 + 1023 =
            // Int32.MaxValue, so the casts below fit.
            const long maxValueOfQuota = (Int32.MaxValue >> 10);

            // Example: quotaSize = 5 GiB = 5368709120 bytes gives 5 here, which passes, and 5120
            // MB is stored.
            if (quotaGigabytes > maxValueOfQuota)
            {
                throw new ApiException(ApiStatusCode.InvalidData, 58002, ErrorsVoc.CustomerQuotaSizeExceed);
            }

            // The same row lookup as GetCustomerQuota. The row is created when missing, otherwise
            // only its size changes.
            var quota = _tenantQuotaRepository.GetTariffByTenantId(customer.Id).FirstOrDefault();
            if (quota == null)
            {
                quota = new TenantQuota
                {
                    Name = customer.Alias,
                    ActiveUsers = 0,
                    MaxFileSize = 100,
                    MaxTotalSize = (Int32)(quotaSize >> 20),
                    Visible = TenantQuotaState.Visible,
                    TenantId = customer.Id,
                    Price = 0,
                    TotalPrice = 0,
                    TariffId = -1,
                    Stamp = DateTime.UtcNow.AddYears(100),
                    Quantity = 100,
                    Comment = "Pack quota",
                    CreateOn = DateTime.UtcNow
                };
            }
            else
            {
                // Bytes are truncated to whole megabytes, so any remainder below 1 MiB is dropped.
                quota.MaxTotalSize = (Int32)(quotaSize >> 20);
            }

            // Save covers both inserting the new row and updating the existing one.
            _tenantQuotaRepository.Save(quota);
        }

        /// <inheritdoc />
        public bool CheckUserQuotas(User user, out string message)
        {
            // Returns false with a reason in message when the tenant limit or the applicable user
            // quota is exceeded. message is empty when the result is true.
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            message = string.Empty;
            var quota = _tenantQuotaRepository.GetTariffByTenantId(user.CustomerId).FirstOrDefault();
            var metricsCustomer = GetCustomerQuotaInternal(user.CustomerId);
            // A tenant limit of 0 means no tenant check. Missing usage data skips it too.
            if (quota != null && quota.MaxTotalSize != 0 && metricsCustomer != null)
            {
                // MaxTotalSize is converted from megabytes to bytes and compared with 1024 ×
                // UsedMemory. For example, 100 MB gives 104857600; UsedMemory 102401 gives
                // 104858624, which fails the check.
                var maxSize = (long)quota.MaxTotalSize << 20;
                if (1024 * metricsCustomer.UsedMemory > maxSize)
                {
                    message = $"Check customer quota for {user.CustomerId}. MaxSize:{maxSize}, UsedSpace:{metricsCustomer.UsedMemory}";
                    return false;
                }
            }

            // This can create the user's metrics row as a side effect.
            var metrics = GetUserMetrics(user.Id, user.CustomerId);
            if (metrics == null) return true;

            var suitableQuotas = new List<Tuple<UserQuota, string>>();
            // Role quotas take priority. The user's own quota is considered only when none of the
            // user's roles has a quota.
            var quotasByRoles = _quotaRelationsRepository.GetQuotaList(EntityTypes.Role, user.Roles?.Select(x => x.Id).ToList()).ToList();
            if (quotasByRoles.FastAny())
            {
                // Each candidate carries the message that is reported if it is chosen and
                // exceeded.
                suitableQuotas.AddRange(quotasByRoles.Select(x => new Tuple<UserQuota, string>(x, $"the role quota has been exhausted UsedMemory:{metrics.Metrics.UsedMemory}")));
            }

            // Если квот у групп нет, применяем индивидуальную квоту пользователя
            else if (metrics.Quota != null)
            {
                suitableQuotas.Add(new Tuple<UserQuota, string>(metrics.Quota, $"the user quota has been exhausted UsedMemory:{metrics.Metrics.UsedMemory}"));
            }

            if (suitableQuotas.FastAny())
            {
                // MinQuota and unknown rules keep the largest candidate; MaxQuota keeps the
                // smallest; SummaryStorage keeps all of them, so their sizes add up.
                var quotaRule = _customerSettingsService.Get(user.CustomerId)?.QuotaRules ?? QuotaRules.MinQuota;
                List<Tuple<UserQuota, string>> statistic = quotaRule switch
                {
                    QuotaRules.MinQuota => new() { suitableQuotas.OrderByDescending(x => x.Item1.Size).First() },
                    QuotaRules.MaxQuota => new() { suitableQuotas.OrderBy(x => x.Item1.Size).First() },
                    QuotaRules.SummaryStorage => suitableQuotas,
                    _ => new() { suitableQuotas.OrderByDescending(x => x.Item1.Size).First() }
                };

                // The summed quota Size is compared directly with UsedMemory. For example, role
                // quotas of 100 and 50 under SummaryStorage allow up to 150, so usage 160 fails;
                // under MinQuota only 100 counts.
                if (statistic.Sum(x => x.Item1.Size) < metrics.Metrics.UsedMemory)
                {
                    // All chosen candidates are reported, so under SummaryStorage the message
                    // lists every role quota.
                    message = string.Join(", ", statistic.Select(x => x.Item2));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the user's own quota assignment and migrates the user if their effective storage
        /// changes as a result.
        /// </summary>
        public void DeleteQuotaFromUser(long userId)
        {
            var user = _userRepository.Get(userId) ?? throw new ApiException(ApiStatusCode.NotFound, 51001, ErrorsVoc.ObjectNotFound);
            var previousStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
            UserTask process = null;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                _userQuotasRepository.DeleteQuotaFromUser(userId);
                // After the removal, a user without role quotas falls back to the customer default
                // quota's storage.
                var newStorageId = GetStorageId(user) ?? ResolveStorageId(new UserQuota { CustomerId = user.CustomerId });
                if (previousStorageId != newStorageId)
                {
                    _taskRepository.CancelUserQuotaMigrations(userId);
                    process = _taskRepository.Save(new UserTask
                    {
                        Type = UserTaskType.MigrateQuotaStorage,
                        Status = UserTaskStatus.Created,
                        UserId = -1L,
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData
                        {
                            QuotaId = GetDefault(user.CustomerId) is { } defaultQuota ? defaultQuota.Id : 0,
                            CustomerId = user.CustomerId,
                            SingleUserId = userId,
                            SourceStorageId = previousStorageId,
                            TargetStorageId = newStorageId
                        })
                    });
                }
                session.Commit();
            }
            // Cleared after the commit so the next GetUserMetrics reflects the removal.
            _metricsCache.SetValue(userId, null);
            if (process != null) PublishMigration(process.Id);
        }

        /// <inheritdoc />
        public void SetQuotaByRole(Role role, UserQuota quota, bool isQuotaDown)
        {
            // Gives the quota to every user of the role in pages of 200, all inside one
            // transaction. Users whose effective storage changes get child migration tasks under
            // one shared parent. The children are published only after the commit.
            ArgumentNullException.ThrowIfNull(quota, nameof(quota));
            ArgumentNullException.ThrowIfNull(role, nameof(role));
            ValidateStorage(quota);
            // A quota with no CustomerId works in customer scope 0.
            var customerId = quota.CustomerId ?? 0;
            // For group roles, the repository is asked to include child users of the role.
            var roleChildUsers = role.Type == RoleType.Group;
            var defaultStorageId = ResolveStorageId(new UserQuota { CustomerId = customerId });
            var quotaStorageId = ResolveStorageId(quota);
            // The storage rule is read once for the whole run.
            var quotaRule = _customerSettingsService.Get(customerId)?.QuotaRules ?? QuotaRules.MinQuota;
            UserTask process = null;
            long cursor = 0;
            using (var session = _transactionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection))
            {
                IReadOnlyList<long> page;
                do
                {
                    // Keyset paging: each request asks for ids after the last id of the previous
                    // page, so rows are neither skipped nor repeated as long as ids are ordered.
                    page = _userRepository.GetQuotaRoleUserPage(role.Id, roleChildUsers, customerId, cursor, 200);
                    if (page.Count == 0)
                        break;

                    cursor = page[page.Count - 1];
                    // Unless isQuotaDown is set, users that the repository reports for quota.Size
                    // are left out and keep their current quota.
                    var batchIds = isQuotaDown
                        ? page.ToArray()
                        : page.Except(_userQuotasRepository.GetUsersWithLargeQuota(page.ToArray(), quota.Size)).ToArray();
                    // In a do-while, continue jumps to the loop condition, so a full page with
                    // nothing to change still moves on to the next page.
                    if (batchIds.Length == 0)
                        continue;

                    var batchUsers = _userRepository.GetByIds(batchIds);
                    // Storages of the users' direct quotas; they serve as the old storage for
                    // users without role quotas.
                    var oldStoragesByUser = _userQuotasRepository.GetDirectStorageIds(batchIds);
                    // Role quotas for the whole page are loaded in one query and then grouped by
                    // role id, so the loop below makes no per-user queries.
                    var roleIds = batchUsers.SelectMany(user => user.Roles ?? Enumerable.Empty<Role>()).Select(item => item.Id).Distinct().ToArray();
                    var relatedQuotas = roleIds.Length == 0
                        ? new List<UserQuotaWithRelation>()
                        : _quotaRelationsRepository.GetQuotaList(EntityTypes.Role, roleIds).ToList();
                    var relatedQuotasByRole = relatedQuotas
                        .GroupBy(item => item.EntityId)
                        .ToDictionary(group => group.Key, group => group.ToArray());
                    var changedUsers = new List<(long UserId, int CustomerId, long PreviousStorageId, long NewStorageId)>();
                    foreach (var user in batchUsers)
                    {
                        var currentRelatedQuotas = (user.Roles ?? Enumerable.Empty<Role>())
                            .SelectMany(item => relatedQuotasByRole.TryGetValue(item.Id, out var value) ? value : Array.Empty<UserQuotaWithRelation>())
                            .ToArray();
                        long? newStorage = null;
                        // This repeats the role-quota part of GetStorageId, computed from the
                        // preloaded data.
                        if (currentRelatedQuotas.Length > 0)
                        {
                            if (quotaRule == QuotaRules.SummaryStorage)
                            {
                                var storageIds = currentRelatedQuotas
                                    .Where(q => q.StorageId.HasValue)
                                    .Select(q => q.StorageId!.Value)
                                    .Distinct()
                                    .ToArray();
                                newStorage = storageIds.Length == 1 ? storageIds[0] : null;
                            }
                            else newStorage = (quotaRule == QuotaRules.MaxQuota
                                ? currentRelatedQuotas.OrderBy(q => q.Size).ThenBy(q => q.Id)
                                : currentRelatedQuotas.OrderByDescending(q => q.Size).ThenBy(q => q.Id))
                                .First().StorageId;
                        }
                        // For a user with role quotas, the role quota decides both the old and the
                        // new storage, so a direct quota never moves them. Only users without role
                        // quotas can change, from their direct storage (or the default) to this
                        // quota's storage (or the default).
                        var oldStorageId = currentRelatedQuotas.Length == 0
                            ? oldStoragesByUser.GetValueOrDefault(user.Id) ?? defaultStorageId
                            : newStorage ?? defaultStorageId;
                        var newStorageId = currentRelatedQuotas.Length == 0 ? quota.StorageId ?? defaultStorageId : newStorage ?? defaultStorageId;
                        // Example: no role quotas, old direct storage 3, quota.StorageId 5: the
                        // user is added. If quota.StorageId is null and the default is 3, nothing
                        // changes.
                        if (oldStorageId != newStorageId)
                            changedUsers.Add((user.Id, user.CustomerId, oldStorageId, newStorageId));
                    }

                    // Every user in the batch gets the quota, including those whose storage stays
                    // the same.
                    _userQuotasRepository.SetUserQuotas(quota.Id, batchIds);
                    if (changedUsers.Count > 0)
                    {
                        // Pending migrations of only the changed users are cancelled before the
                        // new children are registered.
                        _taskRepository.CancelUserQuotaMigrationsBatch(changedUsers.Select(x => x.UserId).ToArray());
                        // Created on the first batch with changes and reused for later batches. It
                        // starts InProgress, with enumeration marked complete, because the
                        // children are listed explicitly.
                        if (process == null)
                            process = _taskRepository.Save(new UserTask
                            {
                                Type = UserTaskType.MigrateQuotaStorage,
                                Status = UserTaskStatus.InProgress,
                                UserId = -1L,
                                Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData
                                {
                                    QuotaId = quota.Id,
                                    CustomerId = customerId,
                                    TargetStorageId = quotaStorageId,
                                    EnumerationComplete = true
                                })
                            });
                        // Each child records its user's own source and target, which may differ
                        // from the parent's target when the quota has no storage.
                        var children = changedUsers.Select(item => new UserTask
                        {
                            Type = UserTaskType.MigrateQuotaUser,
                            Status = UserTaskStatus.Created,
                            ParentId = process.Id,
                            UserId = item.UserId,
                            Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData
                            {
                                QuotaId = quota.Id,
                                CustomerId = item.CustomerId,
                                SourceStorageId = item.PreviousStorageId,
                                TargetStorageId = item.NewStorageId
                            })
                        }).ToArray();
                        _taskRepository.RegisterMigrationChildren(children);
                    }
                } while (page.Count >= 200);
                // All pages, assignments and tasks are committed together; one failure rolls back
                // the whole role update.
                session.Commit();
            }

            // After the commit, the cached metrics of every role user are cleared, including the
            // users skipped above, with the same paging as before.
            cursor = 0;
            IReadOnlyList<long> usersPage;
            do
            {
                usersPage = _userRepository.GetQuotaRoleUserPage(role.Id, roleChildUsers, customerId, cursor, 200);
                if (usersPage.Count == 0)
                    break;
                foreach (var userId in usersPage)
                    _metricsCache.SetValue(userId, null);
                cursor = usersPage[usersPage.Count - 1];
            } while (usersPage.Count >= 200);

            // Nothing is published unless at least one user changed storage.
            if (process == null) return;
            long afterId = 0;
            IReadOnlyList<UserTask> migrationChildren;
            do
            {
                // Children are read in pages of 100 after the last seen id and published one by
                // one. A failed publish is only logged, so the other children are still sent.
                migrationChildren = _taskRepository.GetMigrationChildren(process.Id, afterId, 100, false);
                if (migrationChildren.Count == 0) break;
                foreach (var child in migrationChildren) { afterId = child.Id; PublishMigration(child.Id); }
            } while (migrationChildren.Count >= 100);
        }

        /// <summary>
        /// Builds a top-level migration task. A non-null user limits the migration to that one
        /// user.
        /// </summary>
        private UserTask BuildMigrationRequest(long quotaId, int customerId, long source, long target, long? user)
            => new()
                   {
                       Type = UserTaskType.MigrateQuotaStorage,
                       Status = UserTaskStatus.Created,
                       UserId = -1L,
                       Json = Newtonsoft.Json.JsonConvert.SerializeObject(new QuotaStorageMigrationData { QuotaId = quotaId, CustomerId = customerId, SourceStorageId = source, TargetStorageId = target, SingleUserId = user })
                   };

        /// <summary>
        /// The injected metrics cache is left to its owner. The ?. guard makes the call tolerant of
        /// a null field.
        /// </summary>
        public void Dispose()
        {
            _customerMetricsCache?.Dispose();
        }

        #endregion

    }
}
