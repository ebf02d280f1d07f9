namespace Storage.Server.Services.PermissionRoles.Entities;

/// <summary>
/// Разрешение
/// </summary>
public sealed class PermissionDetails
{
	/// <summary>
	/// Код разрешения
	/// </summary>
	public string Code { get; set; }

	/// <summary>
	/// Описание разрешения
	/// </summary>
	public string Description { get; set; }
}
