using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services.Entities;

/// <summary>
/// Provides user attribute filters.
/// <br/>–
/// Предоставляет фильтры атрибутов пользователей.
/// </summary>
public sealed class UserAttributeFilters
{
	/// <summary>
	/// Each list is optional. Null means no values are supplied for that attribute.
	/// </summary>
	public IReadOnlyList<CatalogValue>? Statuses { get; init; }
	public IReadOnlyList<CatalogValue>? UserTypes { get; init; }
	public IReadOnlyList<CatalogValue>? Genders { get; init; }
	public IReadOnlyList<CatalogValue>? EmailStatuses { get; init; }
}
