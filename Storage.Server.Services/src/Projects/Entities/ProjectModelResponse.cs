using System.Diagnostics.CodeAnalysis;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Модель проекта с доменными сущностями
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class ProjectModelResponse
{
	/// <summary>
	/// Проекты
	/// </summary>
	public List<ProjectModel>? Projects { get; set; }

	/// <summary>
	/// Спринты
	/// </summary>
	public List<SprintModel>? Sprints { get; set; }

	/// <summary>
	/// Заявки
	/// </summary>
	public List<ProjectTaskModel>? Tasks { get; set; }

	/// <summary>
	/// Таблицы
	/// </summary>
	public List<FlexibleTable>? FlexibleTables { get; set; }
}
