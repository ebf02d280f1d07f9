/*
 * Wraps one Category object in a UserActionJsonBase payload, with no logic.
 */
using Storage.Server.Contracts.Categories;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class AdministrativeCategoryUserActionJson : UserActionJsonBase
{
	public Category Category { get; set; }
}
