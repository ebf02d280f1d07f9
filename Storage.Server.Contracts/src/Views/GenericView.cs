/*
 * Generic view record: owner, optional entity, type text, and a value with its JSON form.
 */
namespace Storage.Server.Contracts.Views
{
  public sealed class GenericView
  {
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long? EntityId { get; set; }
    public EntityTypes EntityType { get; set; }
    public string Type { get; set; }
    public object Value { get; set; }
    public string Json { get; set; }
  }
}
