/*
 * Decides whether a disk-module action is blocked by the prohibiting policies carried on the
 * request. CheckAccessModuleActionRule dispatches on the action code and throws ApiException with
 * NotAcceptable and PolicyRestricted when a matching prohibition is found.
 * IsAccessModuleActionAllowed turns the same decision into a boolean. Load, move, copy and delete
 * match on entity type and action alone. Share also looks up the root folder of each shared item
 * through the repositories and compares its type with the SourceDirectory parameters of share
 * prohibitions.
 */
namespace Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;

using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.Documents;
using ProhibitionParamTypes = Storage.Server.Contracts.ProhibitingPolicies.ProhibitionParamTypes;

public sealed class DiskProhibitingPolicyModuleCheckAccessService : IProhibitingPolicyModuleCheckAccessService
{
  /// <summary>
  /// Directory share checks run only when the share request's Type, cast to int, equals this value;
  /// any other type skips them.
  /// </summary>
  private const int DirectoryShareEntityType = 512;

  /// <summary>
  /// These repositories are used only by the share check, to resolve documents, folders and their
  /// roots.
  /// </summary>
  private readonly IDocumentRepository _documentRepository;
  private readonly IDirectoryService _directoryService;
  private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

  /// <summary>
  /// ctor.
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

  /// <summary>
  /// Проверить доступ действия.
  /// </summary>
  public void CheckAccessModuleActionRule(CheckAccessActionRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);

    // Action codes not listed fall to the default branch and are rejected as BadRequest with
    // UnknownAction, not as a policy restriction.
    switch (request.Action)
    {
      case (int)DiskPolicies.ActionTypes.Load:
      case (int)DiskPolicies.ActionTypes.Move:
      case (int)DiskPolicies.ActionTypes.Copy:
      case (int)DiskPolicies.ActionTypes.Delete:
        CheckAccessEntityActionRule(request);
        break;
      case (int)DiskPolicies.ActionTypes.Share:
        CheckShareRulesAccess(request);
        break;
      case (int)DiskPolicies.ActionTypes.ExternalLinkCreate:
        CheckCreateExternalLinkAccess(request);
        break;
      case (int)DiskPolicies.ActionTypes.View:
        if (!IsViewAllowed(request))
          throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, "Access is restricted by policy");
        break;
      case (int)DiskPolicies.ActionTypes.DocumentProtection:
        if (!IsDocumentProtectionAllowed(request))
          throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, "Document protection is prohibited by policy");
        break;
      default:
        throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.UnknownAction, $"Неизвестное действие {request.Action} для модуля {request.Module}.");
    }
  }

  /// <summary>
  /// Проверить разрешен ли доступ к действию.
  /// </summary>
  public bool IsAccessModuleActionAllowed(CheckAccessActionRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);

    // View, external link and document protection are answered by the predicates directly, so no
    // exception is raised for them.
    if (request.Action == (int)DiskPolicies.ActionTypes.ExternalLinkCreate)
    {
      return IsCreateExternalLinkAllowed(request);
    }

    if (request.Action == (int)DiskPolicies.ActionTypes.DocumentProtection)
    {
      return IsDocumentProtectionAllowed(request);
    }

    if (request.Action == (int)DiskPolicies.ActionTypes.View)
    {
      return IsViewAllowed(request);
    }

    // Other actions reuse the throwing check. Only the NotAcceptable, PolicyRestricted error
    // becomes false, while unknown actions and missing folders still throw.
    try
    {
      CheckAccessModuleActionRule(request);
      return true;
    }
    catch (ApiException ex) when (ex.Code == ApiStatusCode.NotAcceptable && ex.ErrorCodes == ErrorCodes.PolicyRestricted)
    {
      return false;
    }
  }

  private void CheckAccessEntityActionRule(CheckAccessActionRequest request)
  {
    // A single prohibition with the same entity type and action in any policy denies the action;
    // rule parameters are not consulted here.
    var rules = request.ProhibitingPolicies
      .Where(p => p.Prohibitions.Any(r => r.EntityType == request.EntityType && r.ActionType == request.Action))
      .ToList();

    if (rules.Count != 0)
    {
      throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, "Denied action.");
    }
  }

  private void CheckShareRulesAccess(CheckAccessActionRequest request)
  {
    // With no policies there is nothing to match, so sharing is allowed without touching the
    // repositories.
    if (!request.ProhibitingPolicies.FastAny())
      return;

    foreach (var policy in request.ProhibitingPolicies)
    {
      // Narrows every policy in the request to its Share prohibitions so the loops below ignore
      // other actions; the request's policy objects are changed in place.
      policy.Prohibitions = policy.Prohibitions
        .Where(p => p.ActionType == (int)DiskPolicies.ActionTypes.Share)
        .ToList();
    }

    // Entity types other than Document and Directory match no case and pass without checks.
    switch (request.EntityType)
    {
      case EntityTypes.Document:
        var documents = _documentRepository.GetShort(request.DiskActionRequest.ShareEntityRequest.Ids);
        foreach (var document in documents)
        {
          // A missing folder is reported as BadRequest with NotFoundFolder rather than as a policy
          // restriction.
          var directory = _documentDirectoryRepository.GetByIds(new() { document.DirectoryId }).FirstOrDefault();
          if (directory == null)
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.NotFoundFolder, $"Folder with id {document.DirectoryId} was not found");
          // Only the root folder's type is compared, so a nested folder is replaced by the root
          // found from the document's directory id.
          if (directory.ParentId != null)
          {
            directory = _documentDirectoryRepository.GetRoot(document.DirectoryId);
          }
          foreach (var policy in request.ProhibitingPolicies)
          {
            foreach (var rule in policy.Prohibitions)
            {
              // For example, a share prohibition whose SourceDirectory parameter lists type X
              // rejects a document whose root folder has type X. The first match throws, and later
              // documents are not checked.
              if (rule.RuleParams.Where(param => param.ParamType == ProhibitionParamTypes.SourceDirectory)
                .FastAny(param => param.GetValue<List<DirectoryType>>().Contains(directory.Type)))
              {
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, $"User {request.User.Id} does not have access right to share");
              }
            }
          }
        }
        break;
      case EntityTypes.Directory:
        if ((int)request.DiskActionRequest.ShareEntityRequest.Type != DirectoryShareEntityType)
          break;
        foreach (var id in request.DiskActionRequest.ShareEntityRequest.Ids)
        {
          // Each shared directory id is resolved to its root through the directory service, and
          // that root's type is matched against the same SourceDirectory lists used for documents.
          var rootDirectory = _directoryService.GetRoot(id);
          foreach (var policy in request.ProhibitingPolicies)
          {
            foreach (var rule in policy.Prohibitions)
            {
              if (rule.RuleParams.Where(param => param.ParamType == ProhibitionParamTypes.SourceDirectory)
                .FastAny(param => param.GetValue<List<DirectoryType>>().Contains(rootDirectory.Type)))
              {
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, $"User {request.User.Id} does not have access right to share");
              }
            }
          }
        }
        break;
    }
  }

  private static bool IsViewAllowed(CheckAccessActionRequest request)
  {
    // A null policy list yields null, which is not true, so viewing is allowed; a policy with null
    // prohibitions never counts as a match.
    return request.ProhibitingPolicies?.Any(policy =>
      policy.Prohibitions?.Any(prohibition =>
        prohibition.ActionType == (int)DiskPolicies.ActionTypes.View &&
        prohibition.EntityType == request.EntityType) == true) != true;
  }

  private static bool IsDocumentProtectionAllowed(CheckAccessActionRequest request)
  {
    // Unlike the view and link checks, the entity type is fixed to Document rather than taken from
    // the request.
    return request.ProhibitingPolicies?.Any(policy =>
      policy.Prohibitions?.Any(prohibition =>
        prohibition.ActionType == (int)DiskPolicies.ActionTypes.DocumentProtection &&
        prohibition.EntityType == EntityTypes.Document) == true) != true;
  }

  /// <summary>
  /// Throwing counterpart of IsCreateExternalLinkAllowed, with a message that names the user id.
  /// </summary>
  private static void CheckCreateExternalLinkAccess(CheckAccessActionRequest request)
  {
    if (IsCreateExternalLinkAllowed(request))
      return;

    throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.PolicyRestricted, $"User {request.User.Id} does not have access right to create external link");
  }

  private static bool IsCreateExternalLinkAllowed(CheckAccessActionRequest request)
  {
    return request.ProhibitingPolicies?.Any(policy =>
      policy.Prohibitions?.Any(prohibition =>
        prohibition.ActionType == (int)DiskPolicies.ActionTypes.ExternalLinkCreate &&
        prohibition.EntityType == request.EntityType) == true) != true;
  }
}
