using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Смена подключенной таблицы в проекте
/// </summary>
public sealed class ChangeProjectFlexibleTableLinkUserActionJson:ProjectFlexibleTableLinkUserActionJson
{
    /// <summary>
    /// Старая таблица на проекте
    /// </summary>
    public ProjectFlexibleTableLink OldLink { get; set; }
}
