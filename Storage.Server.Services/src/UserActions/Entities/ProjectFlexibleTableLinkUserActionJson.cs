using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Подключённый к проекту документ с таблицей
/// </summary>
public class ProjectFlexibleTableLinkUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Документ с таблицей
    /// </summary>
    public ProjectFlexibleTableLink Link { get; set; }
}
