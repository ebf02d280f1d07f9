/*
 * Named project status entry with an integer type code.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class ProjectBaseStatusType
{
    public long Id { get; set; }

    public string Name { get; set; }

    public int Type { get; set; }
}
