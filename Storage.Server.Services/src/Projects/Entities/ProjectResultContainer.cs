namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Результат по работе с меню проекта
/// </summary>
public sealed class ProjectResultContainer
{
	/// <summary>
	/// Проекты которые были добавлены в меню для пользователя
	/// </summary>
	public List<ProjectModel>? Projects { get; set; }

	/// <summary>
	/// Дерево всех проектов которые участвуют в меню
	/// </summary>
	public Dictionary<long, ProjectModelTree>? Tree { get; set; }
}
