namespace Storage.Server.Contracts.Export;

/// <summary>
/// Представление контакта руководитель.
/// </summary>
public sealed class ExportManager
{
    /// <summary>
    /// Логин реального набюдателя (от куда идет иерархия).
    /// </summary>
    public long? ManagerId { get; set; }

    /// <summary>
    /// Должность.
    /// </summary>
    public string Position { get; set; }

    /// <summary>
    /// Создает экземпляр класса <see cref="ExportManager"/>.
    /// </summary>
    public ExportManager()
    {
    }

}
