namespace Storage.Server.Dal.Projects.Entities;

/// <summary>
/// Saved task filter owned by a user; Visibility and Order are stored as integers.
/// </summary>
public sealed class ProjectSavedFilterEntity
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public long OwnerId { get; set; }

    /// <summary>
    /// Общие фильтры применяются к единице данных,<br />
    /// списку проектов ProjectIds.<br />
    /// При отправке ProjectIds не будет, но будет проект Id из URI.
    /// </summary>
    public long[] ProjectIds { get; set; }

    public string Name { get; set; }

    public string Query { get; set; }

    public string Filters { get; set; }

    public int Visibility { get; set; }

    public int Order { get; set; }

    public DateTime Created { get; set; }

    public DateTime Updated { get; set; }
}
