namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Область директории поиска.
/// </summary>
public enum DocumentDirectorySearchScope
{
    /// <summary>
    /// Везде
    /// </summary>
    All = 0,
    /// <summary>
    /// Текущая директория и вложенные
    /// </summary>
    CurrentAndChildren = 1,
    /// <summary>
    /// Только вложенные директории
    /// </summary>
    ChildrenOnly = 2,
    /// <summary>
    /// Текущая директория 
    /// </summary>
    CurrentOnly = 3,
    /// <summary>
    /// Пользовательская область 
    /// </summary>
    Custom = 4
}
