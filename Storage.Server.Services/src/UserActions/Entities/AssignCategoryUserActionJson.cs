/*
 * Records a category by id and name against one entity, which is identified by id and EntityTypes
 * value.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

public class AssignCategoryUserActionJson : UserActionJsonBase
{
	public long CategoryId { get; set; }
	public string CategoryName { get; set; }
	public long EntityId { get; set; }
	public EntityTypes EntityType { get; set; }
}
