/*
 * Manages one GitLab integration per project. Only the owner of a root project can read, save,
 * regenerate the secret of, or delete it, and callers are authenticated by integration id or by
 * repository path against stored secret hashes. A plain secret is returned only when freshly
 * generated and never on a read. Repository paths go through one normalizer on save, lookup and
 * connection checks, so URL, SSH and bare forms of the same repository match. Deliveries are
 * logged with the keep limit, and the same limit caps reading them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectGitLabIntegrationService : IProjectGitLabIntegrationService
{
    /// <summary>
    /// Used both as the read limit in GetDeliveries and as the keep count passed when a delivery is
    /// added.
    /// </summary>
    private const int DeliveriesToKeep = 50;

    /// <summary>
    /// Length limits for Normalize, which truncates; the secret bounds are applied by
    /// NormalizeSecret, which rejects instead.
    /// </summary>
    private const int MaxRepositoryPathLength = 512;
    private const int MaxBranchesLength = 1024;
    private const int MaxEventLength = 64;
    private const int MinSecretLength = 16;
    private const int MaxSecretLength = 128;

    /// <summary>
    /// A stored-form hash of a random secret, built once per process and used wherever no real hash
    /// exists, so Verify still runs.
    /// </summary>
    private static readonly string UnknownIntegrationHash = ClientSecretHasher.ToStored(ClientSecretHasher.Generate());

    private readonly IProjectGitLabIntegrationRepository _repository;
    private readonly IProjectRepository _projectRepository;

    public ProjectGitLabIntegrationService(IProjectGitLabIntegrationRepository repository, IProjectRepository projectRepository)
    {
        _repository = repository;
        _projectRepository = projectRepository;
    }

    #region IProjectGitLabIntegrationService impl

    /// <summary>
    /// A missing integration gives null, and the read model's secret is always null.
    /// </summary>
    public ProjectGitLabIntegrationModel Get(long projectId, User user)
    {
        CheckOwnerOfRootProject(projectId, user);

        var integration = _repository.GetByProjectId(projectId);
        return integration is null ? null : ToModel(integration, null);
    }

    public ProjectGitLabIntegrationModel Save(ProjectGitLabIntegrationModel model, User user)
    {
        ArgumentNullException.ThrowIfNull(model);
        CheckOwnerOfRootProject(model.ProjectId, user);

        var existing = _repository.GetByProjectId(model.ProjectId);
        var item = new ProjectGitLabIntegration
        {
            ProjectId = model.ProjectId,
            IsEnabled = model.IsEnabled,
            RepositoryPath = NormalizeRepositoryPath(model.RepositoryPath),
            Branches = Normalize(model.Branches, MaxBranchesLength),
            UpdatedBy = user.Id
        };

        var secret = NormalizeSecret(model.Secret);
        string returnedSecret = null;

        // A first save takes the caller's secret or a generated one. Only a generated secret stays
        // in returnedSecret, so a supplied secret is not echoed back. Example: a blank Secret
        // stores the hash of a new value and returns that value once.
        if (existing is null)
        {
            returnedSecret = secret ?? ClientSecretHasher.Generate();
            item.Id = Guid.NewGuid();
            item.SecretHash = ClientSecretHasher.ToStored(returnedSecret);
            if (secret is not null)
                returnedSecret = null;
        }
        else
        {
            // Updates keep the id and current hash through the Upsert. A new secret is written
            // afterwards by UpdateSecret, and the response then carries no secret.
            item.Id = existing.Id;
            item.SecretHash = existing.SecretHash;
        }

        var saved = _repository.Upsert(item);

        if (existing is not null && secret is not null)
            _repository.UpdateSecret(existing.Id, ClientSecretHasher.ToStored(secret), user.Id);

        if (returnedSecret is not null && saved.SecretHash != item.SecretHash) // Concurrent first save won the race; hide the response secret
            returnedSecret = null;

        return ToModel(saved, returnedSecret);
    }

    public ProjectGitLabIntegrationModel RegenerateSecret(long projectId, User user)
    {
        CheckOwnerOfRootProject(projectId, user);

        var integration = _repository.GetByProjectId(projectId);
        if (integration is null)
            throw new ApiException(ApiStatusCode.NotFound, $"GitLab integration not found for project {projectId}");

        // The new plain value is returned once, in a model built from the integration as loaded
        // before the update; only its stored form is written.
        var secret = ClientSecretHasher.Generate();
        _repository.UpdateSecret(integration.Id, ClientSecretHasher.ToStored(secret), user.Id);

        return ToModel(integration, secret);
    }

    public void Delete(long projectId, User user)
    {
        // After the ownership check, a missing integration makes this a no-op.
        CheckOwnerOfRootProject(projectId, user);

        var integration = _repository.GetByProjectId(projectId);
        if (integration is not null)
            _repository.Delete(integration.Id);
    }

    public List<ProjectGitLabDelivery> GetDeliveries(long projectId, User user)
    {
        CheckOwnerOfRootProject(projectId, user);

        var integration = _repository.GetByProjectId(projectId);
        // A missing integration yields an empty list rather than an error.
        if (integration is null)
            return [];

        var deliveries = _repository.GetDeliveries(integration.Id, DeliveriesToKeep);
        // Only Kind becomes Utc; the stored instant is not shifted.
        foreach (var delivery in deliveries)
            delivery.Received = DateTime.SpecifyKind(delivery.Received, DateTimeKind.Utc);

        return deliveries;
    }

    public ProjectGitLabIntegration Authenticate(Guid integrationId, string secret)
    {
        // An unknown id still runs Verify against the placeholder hash. Null is returned unless an
        // integration was found and its secret matched.
        var integration = _repository.GetById(integrationId);
        var storedHash = integration?.SecretHash ?? UnknownIntegrationHash;
        var secretValid = ClientSecretHasher.Verify(storedHash, secret);

        return integration is not null && secretValid ? integration : null;
    }

    public List<ProjectGitLabIntegration> AuthenticateByRepository(string pathWithNamespace, string secret)
    {
        // The lookup uses the normalized path, so any accepted form of the same repository hits
        // the same rows.
        var integrations = _repository.GetByRepositoryPath(NormalizeRepositoryPath(pathWithNamespace));
        if (integrations.Count == 0)
        {
            // Consume the same verification work as a real hit so a cold cache does not reveal
            // whether the posted namespace/name is registered.
            ClientSecretHasher.Verify(UnknownIntegrationHash, secret);
            return [];
        }

        // A repository can be connected to several projects, each with its own secret.
        return integrations.Where(c => ClientSecretHasher.Verify(c.SecretHash, secret)).ToList();
    }

    public bool IsRepositoryConnected(string pathWithNamespace)
    {
        var normalized = NormalizeRepositoryPath(pathWithNamespace);
        // A path that normalizes to null returns false without a repository query.
        return normalized is not null && _repository.GetByRepositoryPath(normalized).Count > 0;
    }

    public static string NormalizeRepositoryPath(string value)
    {
        // Blank input gives null; the value is trimmed and cut to 512 characters before parsing.
        var normalized = Normalize(value, MaxRepositoryPathLength);
        if (normalized is null)
            return null;

        var schemeIndex = normalized.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            var pathIndex = normalized.IndexOf('/', schemeIndex + 3);
            normalized = pathIndex < 0 ? string.Empty : normalized[(pathIndex + 1)..];
        }
        else
        {
            // The SSH form needs an @ before the first colon, e.g. "git@host:group/app.git"
            // becomes "group/app.git". A colon with no earlier @ leaves the value unchanged.
            var colonIndex = normalized.IndexOf(':');
            var atIndex = normalized.IndexOf('@');
            if (colonIndex > 0 && atIndex >= 0 && atIndex < colonIndex)
                normalized = normalized[(colonIndex + 1)..];
        }

        // Surrounding slashes are trimmed and a trailing ".git" of any case is cut, so
        // "group/app.git" and "/group/app/" both become "group/app".
        normalized = normalized.Trim().Trim('/');
        if (normalized.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4].Trim('/');

        return normalized.Length == 0 ? null : normalized;
    }

    public void AddDelivery(Guid integrationId, string eventName, ProjectGitLabDeliveryResult result, string taskKey)
    {
        // The event name and the task key are both trimmed and cut to 64 characters, and blanks
        // become null.
        _repository.AddDelivery(new ProjectGitLabDelivery
        {
            IntegrationId = integrationId,
            Event = Normalize(eventName, MaxEventLength),
            Result = result,
            TaskKey = Normalize(taskKey, MaxEventLength)
        }, DeliveriesToKeep);
    }

    #endregion IProjectGitLabIntegrationService impl

    #region Private methods

    /// <summary>
    /// Checks run in this order: null user, project existence, root project (no ParentId), then
    /// ownership. These raise ArgumentNullException, NotFound, BadRequest and Forbidden
    /// respectively.
    /// </summary>
    private void CheckOwnerOfRootProject(long projectId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var project = _projectRepository.GetByIds([projectId]).FirstOrDefault();
        if (project is null)
            throw new ApiException(ApiStatusCode.NotFound, $"Project not found {projectId}");

        if (project.ParentId.HasValue)
            throw new ApiException(ApiStatusCode.BadRequest, $"GitLab integration can be set up only for a root project {projectId}");

        if (project.OwnerId != user.Id)
            throw new ApiException(ApiStatusCode.Forbidden, $"Only the project owner can manage the GitLab integration {projectId}");
    }

    private static string NormalizeSecret(string secret)
    {
        // A blank value means no secret was supplied. Otherwise the trimmed length must be 16 to
        // 128, so a 15-character value is rejected with BadRequest rather than truncated.
        if (string.IsNullOrWhiteSpace(secret))
            return null;

        var normalized = secret.Trim();
        if (normalized.Length is < MinSecretLength or > MaxSecretLength)
            throw new ApiException(ApiStatusCode.BadRequest, $"Secret length must be from {MinSecretLength} to {MaxSecretLength} characters");

        return normalized;
    }

    private static string Normalize(string value, int maxLength)
    {
        // Whitespace-only input becomes null and longer values are truncated; e.g. branches of
        // 1030 trimmed characters keep the first 1024.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static ProjectGitLabIntegrationModel ToModel(ProjectGitLabIntegration item, string secret)
    {
        // Created and Updated are stamped as UTC without changing the instant, and Secret carries
        // only what the caller passes.
        return new ProjectGitLabIntegrationModel
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            IsEnabled = item.IsEnabled,
            RepositoryPath = item.RepositoryPath,
            Branches = item.Branches,
            Created = DateTime.SpecifyKind(item.Created, DateTimeKind.Utc),
            Updated = DateTime.SpecifyKind(item.Updated, DateTimeKind.Utc),
            Secret = secret
        };
    }

    #endregion Private methods
}
