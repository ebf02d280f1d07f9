namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Настройки интеграции с gitlab
/// </summary>
public sealed class ProjectGitLabIntegrationModel
{
	/// <summary>
	/// Идентификатор
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	/// Идентификатор проекта
	/// </summary>
	public long ProjectId { get; set; }

	/// <summary>
	/// Включена ли интеграция
	/// </summary>
	public bool IsEnabled { get; set; }

	/// <summary>
	/// URL репозитория
	/// </summary>
	public string RepositoryPath { get; set; }

	/// <summary>
	/// Ветки за которыми следим, разделенные запятыми
	/// </summary>
	public string Branches { get; set; }

	/// <summary>
	/// Дата создания записи
	/// </summary>
	public DateTime Created { get; set; }

	/// <summary>
	/// Дата обновления записи
	/// </summary>
	public DateTime Updated { get; set; }

	/// <summary>
	/// Точка на которую следует отправлять обновлния вебхука
	/// </summary>
	public string WebhookPath { get; set; }

	/// <summary>
	/// Точка на которую следует отправлять обновления репозитория
	/// </summary>
	public string RepositoryWebhookPath { get; set; }

	/// <summary>
	/// Тайный ключ для подписания командита вебхука
	/// </summary>
	public string Secret { get; set; }
}
