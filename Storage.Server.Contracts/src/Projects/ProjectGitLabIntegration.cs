namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Интеграция проекта с GitLab через webhook
/// </summary>
public sealed class ProjectGitLabIntegration
{
    /// <summary>
    /// Идентификатор интеграции (одновременно id вебхука — попадает в URL)
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Идентификатор проекта
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Хэш секретного ключа
    /// </summary>
    public string? SecretHash { get; set; }

    /// <summary>
    /// Интеграция включена
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Путь репозитория, по которому событие привязывается к проекту
    /// (<c>path_with_namespace</c> из payload GitLab). Если пусто — привязка без фильтра
    /// по репозиторию (по ключу задачи и токену попытки).
    /// </summary>
    public string? RepositoryPath { get; set; }

    /// <summary>
    /// CSV фильтр веток проекта. Если пустой — события по всем веткам, иначе — только
    /// события по веткам из списка (по <c>object_attributes.target_branch</c> или <c>ref</c>).
    /// </summary>
    public string? Branches { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime Created { get; set; }

    /// <summary>
    /// Дата обновления
    /// </summary>
    public DateTime Updated { get; set; }

    /// <summary>
    /// Кто обновил
    /// </summary>
    public long? UpdatedBy { get; set; }
}
