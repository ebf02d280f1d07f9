/*
 * Enforces prohibiting policies for disk-module actions. The public method branches on the action:
 * download, CRM, link and edit go through a plain match on entity type and action, and sharing
 * goes through a check of the root folder type of each shared item. Both paths read the policies
 * already placed on the request. A denial throws ApiException with Forbidden status and code
 * 51006, and returning normally means the action is allowed.
 */
#region using

using Storage.Server.Contracts.Helpers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.Documents;

#endregion

namespace Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;

/// <summary>
/// Сервис доступа к модулю диска
/// </summary>
public sealed class DiskProhibitingPolicyModuleCheckAccessService : IProhibitingPolicyModuleCheckAccessService
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public DiskProhibitingPolicyModuleCheckAccessService(
        IDocumentRepository documentRepository,
        IDirectoryService directoryService,
        IDocumentDirectoryRepository documentDirectoryRepository)
    {
        _documentRepository = documentRepository;
        _directoryService = directoryService;
        _documentDirectoryRepository = documentDirectoryRepository;
    }

    #region fields

    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

    #endregion

    #region private method

    /// <summary>
    /// Denies the action when any policy holds at least one prohibition with the request's entity
    /// type and action, and rule parameters are not consulted here. For example, one policy with a
    /// prohibition on documents for download rejects every document download for the users it
    /// applies to.
    /// </summary>
    private void CheckAccessEntityActionRule(CheckAccessActionRequest request)
    {
        var deniedPoliciesExists = request.ProhibitingPolicies
            .Where(p => p.Prohibitions.Any(r => r.EntityType == request.EntityType && r.ActionType == request.Action))
            .ToList()
            .Count != 0;

        if (deniedPoliciesExists)
            throw new ApiException(ApiStatusCode.Forbidden, 51006, "Denied action.");
    }

    private void CheckShareRulesAccess(CheckAccessActionRequest request)
    {
        // With no policies nothing can forbid sharing, so the method returns before any repository
        // is queried.
        if (request.ProhibitingPolicies.FastAny() == false)
            return;

        // Each policy on the request is narrowed in place to its share prohibitions, so the
        // request holds only those after this call.
        foreach (var policy in request.ProhibitingPolicies)
        {
            policy.Prohibitions = policy.Prohibitions.Where(p => p.ActionType == DiskEntities.Actions.Share).ToList();
        }

        switch (request.EntityType)
        {
            case EntityTypes.Document:

                var documents = _documentRepository.GetShort(request.DiskActionRequest.ShareEntityRequest.Ids);
                
                foreach (var document in documents)
                {
                    // A document whose folder cannot be found is a bad request with code 51001
                    // rather than a denial.
                    var documentDirectory = _documentDirectoryRepository.Get([document.DirectoryId]).FirstOrDefault();
                    
                    if (documentDirectory is null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 51001, $"Folder with id {document.DirectoryId} was not found");
                    }

                    var directory = documentDirectory;
                    
                    // A nested folder is replaced by its root, because the directory type compared
                    // with rule parameters is taken from the top-level folder. A folder without a
                    // parent is already the root.
                    if (documentDirectory.ParentId is not null)
                    {
                        directory = _documentDirectoryRepository.GetRoot(document.DirectoryId);
                    }
                    
                    foreach (var policy in request.ProhibitingPolicies)
                    {
                        foreach (var rule in policy.Prohibitions)
                        {
                            // Sharing is forbidden when any share prohibition has a DirectoryType
                            // parameter whose list contains the root folder's type. The first
                            // match throws, so later documents are not checked.
                            if (rule.RuleParams.Where(param => param.ParamType == ProhibitionParamTypes.DirectoryType)
                                .Where(param => param.GetValue<List<DirectoryType>>().Contains(directory.Type))
                                .FastAny())
                            {
                                throw new ApiException(ApiStatusCode.Forbidden, 51006, $"User {request.User.Id} does not have access right to share");
                            }
                        }
                    }
                }

                break;

            case EntityTypes.Directory:
                // Only share requests of directory type are checked here. Other share types, and
                // entity types other than documents and folders, fall through without a denial.
                if (request.DiskActionRequest.ShareEntityRequest.Type == ShareEntityTypes.Directory)
                {
                    foreach (var directoryId in request.DiskActionRequest.ShareEntityRequest.Ids)
                    {
                        // Each shared folder id is resolved to its root through the directory
                        // service, and that root is matched against the same DirectoryType rule
                        // parameters as in the document branch.
                        var rootDirectory = _directoryService.GetRoot(directoryId);

                        foreach (var policy in request.ProhibitingPolicies)
                        {
                            foreach (var rule in policy.Prohibitions)
                            {
                                if (rule.RuleParams.Where(param => param.ParamType == ProhibitionParamTypes.DirectoryType)
                                    .Where(param => param.GetValue<List<DirectoryType>>().Contains(rootDirectory.Type))
                                    .FastAny())
                                {
                                    throw new ApiException(ApiStatusCode.Forbidden, 51006, $"User {request.User.Id} does not have access right to share");
                                }
                            }
                        }
                    }
                }
                break;
        }
    }
    #endregion

    #region public methods
    /// <inheritdoc />
    public void CheckAccessModuleActionRule(CheckAccessActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Actions not listed for the disk module are rejected as a bad request with code 51027 and
        // are not treated as allowed.
        switch (request.Action)
        {
            case DiskEntities.Actions.Download:
            case DiskEntities.Actions.Crm:
            case DiskEntities.Actions.Link:
            case DiskEntities.Actions.Edit:
                CheckAccessEntityActionRule(request);
                break;
            case DiskEntities.Actions.Share:
                CheckShareRulesAccess(request);
                break;
            default:
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    $"Неизвестное действие {request.Action} для модуля {request.Module}.");
        }
    }
    #endregion
}
