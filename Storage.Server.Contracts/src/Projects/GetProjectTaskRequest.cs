using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Получить задачи проекта
/// </summary>
public class GetProjectTaskRequest
{
    /// <summary>
    /// Идентификаторы
    /// </summary>
    public List<long>? Ids { get; set; }

    /// <summary>
    /// Идентификаторы проекта
    /// </summary>
    public ICollection<long>? ProjectIds { get; set; }

    /// <summary>
    /// Состояния задач
    /// </summary>
    public List<ProjectState>? States { get; set; }

    /// <summary>
    /// Не проверять состояние задач
    /// </summary>
    public bool NotCheckState { get; set; }

    /// <summary>
    /// Идентификаторы исполнителей, вернуть задачи с этими исполнителями
    /// Включает логику ИЛИ для всех переданных идентификаторов
    /// </summary>
    public List<long>? PerformerIds { get; set; }

    /// <summary>
    /// Вывести задачи без исполнителей
    /// </summary>
    public bool NotAssigned { get; set; }

    /// <summary>
    /// Идентификаторы спринтов задач
    /// </summary>
    public List<long>? SprintIds { get; set; }

    /// <summary>
    /// Идентификаторы авторов задач
    /// </summary>
    public List<long>? AuthorIds { get; set; }

    /// <summary>
    /// Идентификатор родительской задачи
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Идентификаторы статусов задач
    /// </summary>
    public List<long>? Statuses { get; set; }

    /// <summary>
    /// Поиск по ключу задачи и названию
    /// </summary>
    public string? Like { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User? User { get; set; }

    /// <summary>
    /// Поля задачи которые надо включить в ответ
    /// </summary>
    public List<ProjectTaskFieldName>? Fields { get; set; }

    /// <summary>
    /// Получить задачи с метками
    /// </summary>
    public List<long>? LabelIds { get; set; }

    /// <summary>
    /// true - задача должнаа иметь все метки, false - одной метки
    /// </summary>
    public bool MatchAllLabels { get; set; }

    /// <summary>
    /// Тип вывода задачи
    /// </summary>
    public ProjectReturnDataType ReturnDataType { get; set; }

    /// <summary>
    /// Приоритет задачи
    /// </summary>
    public List<int>? Priorities { get; set; }

    /// <summary>
    /// Дата задачи
    /// </summary>
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Дата начала задачи
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания задачи
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Плановая дата выполнения задачи
    /// </summary>
    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Исключить выбранные задачи
    /// </summary>
    public ItemsExcludeFilter Exclude { get; set; }

    /// <summary>
    /// Идентификаторы типов задач
    /// </summary>
    public List<long>? TypeIds { get; set; }

    /// <summary>
    /// Вернуть описание
    /// </summary>
    public bool IncludeDescription { get; set; }

    /// <summary>
    /// Возвращать подзадачи, если ParentId пустой
    /// </summary>
    public  bool IncludeSubtask { get; set; }

    /// <summary>
    /// Вернуть закрытые задачи
    /// </summary>
    public bool? IncludeClosed { get; set; }

    /// <summary>
    /// Возвращать атрибуты задачи дополнительно
    /// </summary>
    public bool? IncludeAllAttributes { get; set; }

    /// <summary>
    /// Проверить есть ли дочерние элементы в задаче
    /// </summary>
    public bool? IncludeHasChildrenExecute { get; set; }

    /// <summary>
    /// Теги
    /// </summary>
    public List<long>? Tags { get; set; }
    
    /// <summary>
    /// Сортировка
    /// </summary>
    public string? SortBy { get; set; }

    /// <summary>
    /// Сортировка
    /// </summary>
    public SortMode SortOrderField { get; set; }

    /// <summary>
    /// Группировка
    /// </summary>
    public string? GroupBy { get; set; }

    /// <summary>
    /// Сортировка группы
    /// </summary>
    public SortMode GroupOrderField { get; set; }

    /// <summary>
    /// Группировка
    /// </summary>
    public string? SubGroupBy { get; set; }

    /// <summary>
    /// Сортировка подгруппы
    /// </summary>
    public SortMode SubGroupField { get; set; }

    /// <summary>
    /// Дополнительные фильтры
    /// </summary>
    public ICollection<AdditionalTaskFilter>? Filters { get; set; }

    /// <summary>
    /// Логика условия усложнённых фильтров
    /// </summary>
    public TaskFilterLogic FiltersLogic { get; set; }

    /// <summary>
    /// Сдвиг выборки
    /// </summary>
    public long? Offset { get; set; } = null;

    /// <summary>
    /// Размер выборки
    /// </summary>
    public int? Size { get; set; } = null;
}
