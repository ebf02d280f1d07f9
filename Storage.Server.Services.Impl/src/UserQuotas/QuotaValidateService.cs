/*
 * Decides whether a file of a given size may be stored in a directory by checking quota limits.
 * CheckDirectoryQuotas gathers quota relations for the directory and compares each related
 * directory's stored size with its quota. For a MyDocument directory it looks only at the
 * directory's own relation; otherwise it looks at Folder relations for the directory and, unless
 * limited to the target, its parents. Only when no directory relation is found does it fall
 * through to CheckUserQuotas. That method checks the customer's overall quota, then role or
 * individual user quotas combined by the customer's quota rule. On failure the shared response
 * gets EntityType, Name and sometimes Message.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;

namespace Storage.Server.Services.Impl.UserQuotas;

public sealed class QuotaValidateService(IUserQuotaService userQuotaService,
    IQuotaRelationsRepository quotaRelationsRepository,
    ICustomerSettingsService customerSettingsService,
    IDocumentDirectoryRepository directoryRepository,
    IDirectoryHierarchyRepository directoryHierarchyRepository,
    ILoggerFactory loggerFactory,
    ICustomerRepository customerRepository) : IQuotaValidateService
{
    private readonly IUserQuotaService _userQuotaService = userQuotaService;
    private readonly IQuotaRelationsRepository _quotaRelationsRepository = quotaRelationsRepository;
    private readonly ICustomerSettingsService _customerSettingsService = customerSettingsService;
    private readonly IDocumentDirectoryRepository _directoryRepository = directoryRepository;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository = directoryHierarchyRepository;
    private readonly ICustomerRepository _customerRepository = customerRepository;
    private readonly ILogger _logger = loggerFactory.CreateLogger(typeof(QuotaValidateService));

    /// <summary>
    /// Проверяем квоты у директорий
    /// </summary>
    /// <param name="request">
    /// directory - диреактория для которой проводится проверка, 
    /// user - если пользователь null - то идет проверка только директории и квот клиента, если не null - то еще квот у пользователя
    /// size - размер файла
    /// </param>
    /// <returns>Результат проверки: Success - true, если все ок, иначе - false</returns>
    public CheckDirectoryQuotaResponse CheckDirectoryQuotas(CheckDirectoryQuotaRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var directory = request.Directory;
        ArgumentNullException.ThrowIfNull(directory);

        var directoryId = directory.Id;

        var responce = new CheckDirectoryQuotaResponse();

        var quotaRelations = new List<QuotaEntityRelation>();
        // A MyDocument directory is looked up under EntityTypes.Directory and never walks its
        // parents; every other directory is looked up under EntityTypes.Folder.
        if (directory.Type == Storage.Server.Contracts.Files.DirectoryType.MyDocument)
        {
            var directoryQuotaRelation = _quotaRelationsRepository.GetByEntityId(EntityTypes.Directory, directoryId);

            if (directoryQuotaRelation is not null)
            {
                quotaRelations.Add(directoryQuotaRelation);
            }
        }
        else
        {
            // The target goes first, then its ancestors, so a quota set on any ancestor folder
            // also limits this directory.
            var directories = new List<long>(7) { directoryId };
            if (!request.UseOnlyTargetDirectoryQuota)
            {
                directories.AddRange(_directoryHierarchyRepository.GetParents(directoryId));
            }

            quotaRelations.AddRange(_quotaRelationsRepository.GetMany(EntityTypes.Folder, directories));
        }

        if (!quotaRelations.FastAny())
        {
            // With no directory quotas, a target-only check succeeds at once, and user and
            // customer quotas are not consulted. Note that when directory quotas do exist, user
            // quotas are never checked.
            responce.Success = request.UseOnlyTargetDirectoryQuota || CheckUserQuotas(request, responce);
            return responce;
        }

        // Loads every directory that carries a quota in one call, keyed by Id for lookup inside
        // the loop.
        var directories1 = _directoryRepository.GetByIds(quotaRelations.Select(x => x.EntityId).ToList())
                                               .ToDictionary(x => x.Id, x => x);
        // проверяем квоты директорий
        foreach (var quota in quotaRelations)
        {
            var dbQuota = _userQuotaService.Get(quota.QuotaId);

            if (dbQuota == null)
            {
                _logger.LogError("Not found quota {RelationQuotaId} for EntityType: {RelationEntityType} EntityId: {RelationEntityId} ",
                    quota.QuotaId, quota.EntityType, quota.EntityId);
                continue;
            }

            // если нет размера папки
            if (!directories1.TryGetValue(quota.EntityId, out var dir12))
            {
                continue;
            }

            if (!dir12.Size.HasValue)
            {
                continue;
            }

            // The quota size is shifted right by 10 (divided by 1024) before comparing, e.g. quota
            // 10485760 gives 10240, so a stored size of 10240 passes and 10241 fails. The incoming
            // file size is not added here.
            if (dir12.Size.Value <= (dbQuota.Size >> 10))
            {
                continue;
            }

            _logger.LogError("Exceed quota {QuotaId} size {QuotaSize} for  {RelationEntityType} {RelationEntityId} ",
                dbQuota.Id, dbQuota.Size, quota.EntityType, quota.EntityId);
            // Returns on the first exceeded quota without setting Success, so the caller sees the
            // entity type and name of the directory that failed.
            responce.EntityType = quota.EntityType;
            responce.Name = dir12.Name;
            return responce;
        }

        responce.Success = true;
        return responce;
    }


    private bool CheckUserQuotas(CheckDirectoryQuotaRequest request, CheckDirectoryQuotaResponse response)
    {
        var user = request.User;

        if (request.User == null)
        {
            return true;
        }

        var size = request.Size;

        // проверяем квоту клиента
        var customerQuotas = _userQuotaService.GetCustomerQuota(new() { Id = user.CustomerId });

        // A customer QuotaSize of zero or less means the customer limit is skipped. Example:
        // QuotaSize 100, UsedSize 90, file 20 gives 110 > 100, so the check fails.
        if (customerQuotas is
        {
            QuotaSize: > 0
        } &&
            customerQuotas.UsedSize + size > customerQuotas.QuotaSize)
        {
            response.EntityType = EntityTypes.Customer;
            response.Name = _customerRepository.GetById(user.CustomerId).Company;
            response.Message = $"Check customer quota for {user.CustomerId}. MaxSize:{customerQuotas.QuotaSize}, "
                               + $"UsedSpace:{customerQuotas.UsedSize} , FileSize: {size}";
            return false;
        }

        var customerQuota = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);

        // Without user metrics there is nothing to compare against, so the upload is allowed.
        if (customerQuota == null)
        {
            return true;
        }

        var quotasToCheck = new List<Tuple<UserQuota, string, string >>();

        // Role quotas take precedence: if any role of the user has a quota, the user's individual
        // quota is ignored. Each tuple holds the quota, the display name for the response and its
        // failure message.
        var roleQuotas = _quotaRelationsRepository.GetQuotaList(EntityTypes.Role, user.Roles?.Select(x => x.Id).ToList()).ToList();

        if (roleQuotas.FastAny())
        {
            response.EntityType = EntityTypes.Role;
            quotasToCheck.AddRange(roleQuotas.Select(x =>
                new Tuple<UserQuota, string, string>(x,
                    user.Roles.First(z => z.Id == x.EntityId).Name,
                    $"the role quota has been exhausted UsedMemory:{customerQuota.Metrics.UsedMemory}")));
        }
        else
        {
            // EntityType is set before the size check, so it stays filled even when the method
            // finally returns true.
            response.EntityType = EntityTypes.User;
            if (customerQuota.Quota != null)
            {
                quotasToCheck.Add(new Tuple<UserQuota, string, string>(customerQuota.Quota, string.Empty,
                    $"the user quota has been exhausted UsedMemory:{customerQuota.Metrics.UsedMemory}"));
            }
        }

        if (quotasToCheck.FastAny())
        {
            var customerSettings = _customerSettingsService.Get(user.CustomerId);
            // Missing customer settings fall back to QuotaRules.Minimum.
            var quotaRules = customerSettings?.QuotaRules ?? QuotaRules.Minimum;

            // Minimum and the default pick the largest quota, Maximum picks the smallest, and
            // MaxSumAndIndividual keeps them all so their sizes are summed below.
            var quotasToCheckFiltered = quotaRules switch
            {
                QuotaRules.Minimum            => new List<Tuple<UserQuota, string, string>> { quotasToCheck.OrderByDescending(x => x.Item1.Size).First() },
                QuotaRules.Maximum            => new List<Tuple<UserQuota, string, string>> { quotasToCheck.OrderBy(x => x.Item1.Size).First() },
                QuotaRules.MaxSumAndIndividual => quotasToCheck,

                _ => new List<Tuple<UserQuota, string, string>> { quotasToCheck.OrderByDescending(x => x.Item1.Size).First() }
            };

            // Example: quotas 50 and 80, used 60, file 30. Minimum keeps 80 and 80 < 90 fails;
            // MaxSumAndIndividual sums 130 and passes. Equality passes.
            if (quotasToCheckFiltered.Sum(x => x.Item1.Size) < customerQuota.Metrics.UsedMemory + size)
            {
                response.Name = quotasToCheckFiltered.First().Item2;
                response.Message = string.Join(", ", quotasToCheckFiltered.Select(x => x.Item3));
                return false;
            }
        }

        return true;
    }
}
