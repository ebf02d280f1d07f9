namespace Storage.Server.Dal.Files;

/// <summary>
/// Marks hierarchies as unavailable; note that true means unavailable, not available.
/// </summary>
public interface IDocumentHierarchyStateRepository
{
    /// <summary>
    /// Возвращает признак состояния иерархии
    /// </summary>
    /// <param name="id">id иерархии для проверки</param>
    /// <returns>
    /// true - иерархия недоступна
    /// false - иерархия доступна
    /// </returns>
    bool IsUnavailableHierarchy(long id);
}
