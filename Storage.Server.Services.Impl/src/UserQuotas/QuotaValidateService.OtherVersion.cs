/*
 * Decides whether a user may add a given number of bytes under a directory. It first checks quotas
 * bound to the directory, and otherwise checks the customer, role or user quotas.
 * CheckDirectoryQuotas loads the target directory and gathers the quota relations that apply to
 * it. When it finds none, it hands over to CheckUserQuotas; otherwise it compares each related
 * directory's recorded size with its quota. Both methods report a failure through the out
 * parameters type, name and message and return false, while true leaves those parameters empty or
 * null.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;

namespace Storage.Server.Services.Impl.UserQuotas;

public sealed class QuotaValidateService : IQuotaValidateService
    {
        private readonly IUserQuotaService _userQuotaService;
        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly ILogger _logger;

        public QuotaValidateService(IUserQuotaService userQuotaService, IQuotaRelationsRepository quotaRelationsRepository,
            ICustomerSettingsService customerSettingsService, IDocumentDirectoryRepository directoryRepository, 
            IDirectoryHierarchyRepository directoryHierarchyRepository, ILoggerFactory loggerFactory,
            ICustomerRepository customerRepository)
        {
            _userQuotaService = userQuotaService;
            _quotaRelationsRepository = quotaRelationsRepository;
            _customerSettingsService = customerSettingsService;
            _directoryRepository = directoryRepository;
            _directoryHierarchyRepository = directoryHierarchyRepository;
            _customerRepository = customerRepository;
            // The logger category comes from the runtime type rather than a generic argument.
            _logger = loggerFactory.CreateLogger(GetType());
        }

        public bool CheckDirectoryQuotas(Contracts.Models.User user, long directoryId, long size, out string message, out EntityTypes? type, out string name)
        {
            // Only the first match is used; an unknown id is treated as a hard error and throws
            // before any out parameter is assigned.
            var directory = _directoryRepository.Get(new List<long> { directoryId}).FirstOrDefault();
            if (directory == null)
            {
                throw new Exception($"Not found directory {directoryId}");
            }

            // Assigning the out parameters here ensures every later return leaves them defined, so
            // a true result always carries a null type and empty strings.
            type = null;
            name = string.Empty;
            message = string.Empty;

            var quotas = new List<QuotaEntityRelation>();

            // Common user directories take only their own relation of kind UserDirectory; ancestor
            // directories are not consulted for them.
            if (directory.Type == DirectoryType.CommonUserDirectory)
            {
                var userQuotaDirectory= _quotaRelationsRepository.GetByEntityId(EntityTypes.UserDirectory, directoryId);

                if(userQuotaDirectory != null)
                    quotas.Add(userQuotaDirectory);
            }
            else
            {
                // Any other directory is checked against Directory quotas on itself and on every
                // parent returned by the hierarchy, so a quota on any ancestor applies.
                var ids = new List<long> { directoryId };
                ids.AddRange(_directoryHierarchyRepository.GetParents(directoryId));

                quotas.AddRange(_quotaRelationsRepository.GetMany(EntityTypes.Directory, ids));
            }

            // With no directory-bound quota, the decision falls entirely to the customer, role and
            // user checks.
            if (!quotas.FastAny())
            {
                return CheckUserQuotas(user, out message, size, out type, out name);
            }

            // The directories owning the quotas are loaded in one call and indexed by id, so each
            // relation's directory can be looked up below.
            var directories = _directoryRepository.Get(quotas.Select(x => x.EntityId).ToList())
                .ToDictionary(x => x.Id);

            foreach (var quota in quotas)
            {
                var q = _userQuotaService.Get(quota.QuotaId);

                if (q == null)
                {
                    // A relation whose quota no longer exists is logged and skipped, so it neither
                    // blocks nor allows the write.
                    _logger.LogError("Not found quota {RelationQuotaId} for EntityType: {RelationEntityType} EntityId: {RelationEntityId} ", quota.QuotaId, quota.EntityType, quota.EntityId);
                    continue;
                }

                if (directories.TryGetValue(quota.EntityId, out var currentDirectory))
                {
                    // A directory without a recorded size is never reported as exceeding its
                    // quota.
                    if (currentDirectory.Size.HasValue)
                    {
                        // The quota size is shifted right by 10 bits before the comparison; for
                        // example, a quota size of 10240 gives 10, so a directory size of 11 fails
                        // and 10 passes.
                        if (currentDirectory.Size.Value > q.Size >> 10)
                        {
                            _logger.LogError("Exceed quota {QuotaId} size {QuotaSize} for  {RelationEntityType} {RelationEntityId} ", q.Id, q.Size, quota.EntityType, quota.EntityId);
                            type = quota.EntityType;
                            name = currentDirectory.Name;
                            // The first exceeding relation ends the loop; message stays empty on
                            // this path.
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        private bool CheckUserQuotas(Contracts.Models.User user, out string message, long size, out EntityTypes? type, out string name)
        {
            message = string.Empty;
            type = null;
            name = string.Empty;

            // Without a user there is nothing to measure against, so the write is allowed.
            if (user == null)
            {
                return true;
            }

            var customerQuota = _userQuotaService.GetCustomerQuota(new Contracts.Models.Customer { Id = user.CustomerId });

            // A customer quota of zero or less counts as unlimited. For example, QuotaSize 100
            // with UsedSize 90 and size 20 gives 110, which is over 100, so the check fails.
            if (customerQuota != null
                && customerQuota.QuotaSize > 0
                && customerQuota.UsedSize + size > customerQuota.QuotaSize)
            {
                type = EntityTypes.Customer;
                name = _customerRepository.GetById(user.CustomerId).Company;

                message = $"Check customer quota for {user.CustomerId}. MaxSize:{customerQuota.QuotaSize}, UsedSpace:{customerQuota.UsedSize} , FileSize: {size}";
                return false;
            }

            var metrics = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);

            // Missing metrics also allow the write, and role and user quotas are then skipped.
            if (metrics == null)
            {
                return true;
            }

            var userQuotasOver = new List<Tuple<UserQuota, string, string>>();

            // Role quotas take precedence; the user's own quota is used only when no role of the
            // user has one.
            var quotas = _quotaRelationsRepository.GetQuotaList(EntityTypes.Role, user.Roles?.Select(x=>x.Id).ToList()).ToList();

            if (quotas.FastAny())
            {
                type = EntityTypes.Role;
                userQuotasOver.AddRange(quotas.Select(x => new Tuple<UserQuota, string, string>(x, user.Roles.First(z => z.Id == x.EntityId).Name, $"the role quota has been exhausted UsedMemory:{metrics.Metrics.UsedMemory}")));
            }
            else
            {
                type = EntityTypes.User;

                if (metrics.Quota != null)
                {
                    userQuotasOver.Add(new Tuple<UserQuota, string, string>(metrics.Quota, string.Empty, $"the user quota has been exhausted UsedMemory:{metrics.Metrics.UsedMemory}"));
                }
            }

            if (userQuotasOver.FastAny())
            {
                // When the customer has no settings, MaxQuota applies.
                var rule = _customerSettingsService.Get(user.CustomerId)?.QuotaRules ?? QuotaRules.MaxQuota;

                List<Tuple<UserQuota, string, string>> userQuotasRule;
                switch (rule)
                {
                    case QuotaRules.MaxQuota:
                        // MaxQuota and the default keep only the largest quota, and MinQuota keeps
                        // only the smallest. For example, role quotas of 50 and 80 with UsedMemory
                        // 60 and size 30 fail under MaxQuota because 80 is below 90.
                        userQuotasRule = new List<Tuple<UserQuota, string, string>> { userQuotasOver.OrderByDescending(x => x.Item1.Size).First() };
                        break;
                    case QuotaRules.MinQuota:
                        userQuotasRule = new List<Tuple<UserQuota, string, string>> { userQuotasOver.OrderBy(x => x.Item1.Size).First() };
                        break;
                    case QuotaRules.AllQuota:
                        // AllQuota sums every candidate, so in that same example 130 is not below
                        // 90 and the write passes.
                        userQuotasRule = userQuotasOver;
                        break;
                    default:
                        userQuotasRule = new List<Tuple<UserQuota, string, string>> { userQuotasOver.OrderByDescending(x => x.Item1.Size).First() };
                        break;
                }

                // The write fails only when the combined allowed size is strictly below used
                // memory plus the new size; equality still passes.
                if (userQuotasRule.Sum(x => x.Item1.Size) < (metrics.Metrics.UsedMemory + size))
                {
                    // Name comes from the first selected tuple, which is empty for a user quota;
                    // the message joins the text of every selected quota.
                    name = userQuotasRule.First().Item2;
                    message = string.Join(", ", userQuotasRule.Select(x => x.Item3));

                    return false;                    
                }

            }

            return true;
        }
    }
