namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Запись журнала доставок GitLab webhook-ов
/// </summary>
public sealed class ProjectGitLabDelivery
{
    /// <summary>
    /// Идентификатор записи журнала
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор интеграции
    /// </summary>
    public Guid IntegrationId { get; set; }

    /// <summary>
    /// Дата получения
    /// </summary>
    public DateTime Received { get; set; }

    /// <summary>
    /// Тип события GitLab webhook. Конкретный X-Gitlab-Event (Push Hook,
    /// Merge Request Hook, ...) или псевдо-событие сервера ("<c>Ping</c>" для проверки
    /// соединения GitLab-ом; "<c>Test</c>" для тестовой кнопки в модалке интеграции)
    /// </summary>
    public string? Event { get; set; }

    /// <summary>
    /// Результат обработки
    /// </summary>
    public ProjectGitLabDeliveryResult Result { get; set; }

    /// <summary>
    /// Ключ задачи, с которой было связано событие (если было)
    /// </summary>
    public string? TaskKey { get; set; }
}
