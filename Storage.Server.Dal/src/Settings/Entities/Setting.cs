/*
 * A setting keyed by string, with a plain value, a JSON value, a description and its update time.
 */
namespace Storage.Server.Dal.Settings.Entities;

public sealed class Setting
{
	public string Key { get; set; }

	public string Value { get; set; }

	public string JsonValue { get; set; }

	public string Description { get; set; }

	public DateTime UpdatedAt { get; set; }
}
