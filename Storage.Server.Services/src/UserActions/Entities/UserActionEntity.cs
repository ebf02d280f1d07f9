/*
 * Names one entity by name, id and type. The only constructor requires the type, so no
 * parameterless construction exists.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class UserActionEntity
{
	public string Name { get; set; }
	public long Id { get; set; }
	public EntityTypes Type { get; set; }
	
	
	public UserActionEntity(EntityTypes type)
	{
		Type = type;
	}
}
