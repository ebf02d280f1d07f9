using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects.Entities;

/// <summary>
/// Запрос на изменение позиции элементов проектов
/// </summary>
public sealed class UpdateOrderRequest
{
    /// <summary>
    /// Id проекта, для которого надо менять позицию элемента
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id родителя элемента, в котором находится элемент
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Id родительского элемента, в который перемещается элемент
    /// </summary>
    public long? NewParentId { get; set; }

    /// <summary>
    /// Положение элемента
    /// </summary>
    public long Order { get; set; }

    /// <summary>
    /// Новое положение элемента
    /// </summary>
    public long NewOrder { get; set; }

    /// <summary>
    ///  Статус элемента
    /// </summary>
    public ProjectState? State { get; set; }
}
