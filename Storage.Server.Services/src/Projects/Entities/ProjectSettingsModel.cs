namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Настройка проекта
/// </summary>
public sealed class ProjectSettingsModel
{
	/// <summary>
	/// включенные возможности
	/// </summary>
	public ProjectFeatures[] EnabledFeatures { get; set; } = [];
}
