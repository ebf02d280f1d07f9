using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Projects;

/// <summary>
/// GitLab webhook integration per project.
/// </summary>
public interface IProjectGitLabIntegrationService
{
    ProjectGitLabIntegrationModel Get(long projectId, User user);
    ProjectGitLabIntegrationModel Save(ProjectGitLabIntegrationModel model, User user);
    /// <summary>
    /// The old secret stops working, so GitLab must be updated with the new one.
    /// </summary>
    ProjectGitLabIntegrationModel RegenerateSecret(long projectId, User user);
    void Delete(long projectId, User user);
    List<ProjectGitLabDelivery> GetDeliveries(long projectId, User user);

    /// <summary>
    /// Находит интеграцию и проверяет секрет.
    /// Используется вебхук-эндпоинтом, где вызывающий — GitLab.
    /// </summary>
    ProjectGitLabIntegration Authenticate(Guid integrationId, string secret);

    /// <summary>
    /// Все включённые интеграции с данным репозиторием и совпадающим
    /// секретом.
    /// </summary>
    List<ProjectGitLabIntegration> AuthenticateByRepository(string pathWithNamespace, string secret);

    /// <summary>
    /// Lets the webhook endpoint tell an unknown repository from a bad secret.
    /// </summary>
    bool IsRepositoryConnected(string pathWithNamespace);

    /// <summary>
    /// Logs each webhook delivery; taskKey names the matched task.
    /// </summary>
    void AddDelivery(Guid integrationId, string eventName, ProjectGitLabDeliveryResult result, string taskKey);
}
