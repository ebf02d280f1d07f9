namespace Storage.Server.Dal.Projects;

/// <summary>
/// Settings row of a project ("ProjectSettings"): the enabled features as a JSON array.
/// </summary>
public sealed class ProjectSettings
{
    public long ProjectId { get; set; }

    public string FeaturesJson { get; set; }
}
