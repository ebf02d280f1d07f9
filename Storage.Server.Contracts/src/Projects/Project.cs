namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Открытый проект
/// </summary>
public sealed class Project
{
    /// <summary>
    /// Уникальный id
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Цвет проекта
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Картинка
    /// </summary>
    public long? ImageId { get; set; }

    /// <summary>
    /// Префикс при добавлении задач - ID виден при добавлении задач - чтобы его изменить - надо менять префиксы задач
    /// </summary>
    public string? Key { get; set; }
    
    /// <summary>
    /// Внешний id
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// Идентификатор клиента
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Тип проекта
    /// </summary>
    public ProjectType Type { get; set; }

    /// <summary>
    /// Идентификатор владельца проекта
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Родительский проект
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Верхний проект
    /// </summary>
    public long? RootProjectId { get; set; }

    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public long Order { get; set; }

    /// <summary>
    /// Картинка
    /// </summary>
    public long? IconId { get; set; }

    /// <summary>
    /// Параметр проекта для внутреннего учета
    /// </summary>
    public ProjectFlags Flags { get; set; }

    /// <summary>
    /// Id шаблона проекта
    /// </summary>
    public int? TemplateId { get; set; }

    /// <summary>
    /// Статус проекта
    /// </summary>
    public ProjectStatus Status { get; set; }

    /// <summary>
    /// Состояние проекта
    /// </summary>
    public ProjectState State { get; set; }

    /// <summary>
    /// Дата создания проекта
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// Время изменения
    /// </summary>
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Кем был удален
    /// </summary>
    public long? DeleteUserId { get; set; }

    /// <summary>
    /// Указывает находится ли проект в избранном
    /// true если находится, false если нет
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Equality depends on Id alone, so two instances with the same Id are equal even if every
    /// other member differs.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (Object.ReferenceEquals(obj, this))
        {
            return true;
        }

        if (obj is not Project project)
        {
            return false;
        }

        // Any two projects that both still have Id 0 compare equal.
        return this.Id == project.Id;
    }
    
    /// <summary>
    /// Matches Equals by hashing only Id. Changing Id after adding the project to a hash set or
    /// dictionary key makes it unfindable.
    /// </summary>
    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    /// <summary>
    /// Format is Id;Name;State. For example, Id 5 and Name Alpha give "5;Alpha;" followed by the
    /// State name.
    /// </summary>
    public override string ToString()
    {
        return $"{Id};{Name};{State}";
    }
}
