/*
 * Plain category data: id, name, color text, sort order and optional icon id.
 */
namespace Storage.Server.Services.Events.Entities;

public sealed class EventCategoryDataModel
{
	public int Id       { get; set; }
	public string Name  { get; set; }
	public string Color { get; set; }
	public int Order    { get; set; }
	public long? IconId { get; set; }
}
