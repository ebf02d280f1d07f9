/*
 * Carries one logged user action: who performed it and when, its type and target entity, a
 * description and a JSON payload, plus type metadata, customer, level and an event key.
 */
using System.Text.Json.Serialization;
using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserActions.Entities;

public sealed class UserActionData
{
    public long Id { get; set; }

    public long UserId { get; set; }

    public string Email { get; set; }

    public string Login { get; set; }

    public string Name { get; set; }

    public DateTime Date { get; set; }

    public UserActionType Type { get; set; }

    public string TypeName { get; set; }

    public EntityTypes EntityType { get; set; }

    public long? EntityId { get; set; }

    public string Description { get; set; }

    public string Json { get; set; }

    /// <summary>
    /// Obj and Hash carry the System.Text.Json JsonIgnore attribute, so System.Text.Json leaves
    /// them out when it serializes this type.
    /// </summary>
    [JsonIgnore]
    public object Obj { get; set; }

    [JsonIgnore]
    public string Hash { get; set; }

    public string UserName { get; set; }

    public string TypeCode { get; set; }

    public string System { get; set; }

    public int? CustomerId { get; set; }

    public int Level { get; set; }

    public bool IsAdditional { get; set; }

    public string EventKey { get; set; }

	/// <summary>
	/// Copies every property into a new instance. Obj is copied by reference, so changes made
	/// inside that object show in both the copy and the original, while reassigning a field on the
	/// copy leaves the original unchanged.
	/// </summary>
	public UserActionData Clone() => new()
	{
		Id = Id,
		UserId = UserId,
		Email = Email,
		Login = Login,
		Name = Name,
		Date = Date,
		Type = Type,
		TypeName = TypeName,
		EntityType = EntityType,
		EntityId = EntityId,
		Description = Description,
		Json = Json,
		Obj = Obj,
		Hash = Hash,
		UserName = UserName,
		TypeCode = TypeCode,
		System = System,
		CustomerId = CustomerId,
		Level = Level,
		IsAdditional = IsAdditional,
		EventKey = EventKey
	};
}
