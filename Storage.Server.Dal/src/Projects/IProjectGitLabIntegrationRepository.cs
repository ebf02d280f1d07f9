using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// Репозиторий интеграции проекта с GitLab (webhook).
/// </summary>
public interface IProjectGitLabIntegrationRepository
{
	/// <summary>
	/// Returns null when no integration has this id.
	/// </summary>
	ProjectGitLabIntegration? GetById(Guid id);

	ProjectGitLabIntegration? GetByProjectId(long projectId);

	/// <summary>
	/// Интеграции, у которых repository_path или base_url совпадают с путём из webhook.
	/// </summary>
	List<ProjectGitLabIntegration> GetByRepositoryPath(string? repositoryPath);

	/// <summary>
	/// Создать или обновить интеграцию по проекту.
	/// </summary>
	ProjectGitLabIntegration Upsert(ProjectGitLabIntegration item);

	/// <summary>
	/// Обновить хэш секрета (ротация). Возвращает false если записи нет или проект не совпадает.
	/// </summary>
	bool UpdateSecret(Guid id, string secretHash, long userId);

	void Delete(Guid id);

	/// <summary>
	/// keepLast is the number of deliveries kept for the integration when a new one is added.
	/// </summary>
	void AddDelivery(ProjectGitLabDelivery delivery, int keepLast);

	/// <summary>
	/// limit caps how many deliveries are returned.
	/// </summary>
	List<ProjectGitLabDelivery> GetDeliveries(Guid integrationId, int limit);
}
