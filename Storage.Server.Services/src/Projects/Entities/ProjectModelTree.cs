using Storage.Server.Contracts;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Проект для дерева
/// </summary>
public sealed class ProjectModelTree
{
	/// <summary>
	/// Идентификатор
	/// </summary>
	public long Id { get; set; }

	/// <summary>
	/// Наименование
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Идентификатор родительского проекта
	/// </summary>
	public long? ParentId { get; set; }

	/// <summary>
	/// Родительский проект
	/// </summary>
	public ProjectModelTree? Parent { get; set; }

	/// <summary>
	/// Доступ
	/// </summary>
	public AccessType AccessType { get; set; }
}
