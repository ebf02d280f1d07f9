/*
 * Customer identifier paired with a ParentSettings boolean.
 */
namespace Storage.Server.Contracts.ServerSettings;

public class ParentSettingsModel
{
    public int CustomerId { get; set; }
    public bool ParentSettings { get; set; }
}
