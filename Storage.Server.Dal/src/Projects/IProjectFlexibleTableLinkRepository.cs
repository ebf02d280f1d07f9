namespace Storage.Server.Dal.Projects;

using System.Collections.Generic;

using Storage.Server.Contracts.Projects;

/// <summary>
/// Links between projects and tables; the same pair may be addressed by link id or by project and
/// table ids.
/// </summary>
public interface IProjectFlexibleTableLinkRepository
{
    /// <summary>
    /// Создаёт запись связки проектов.
    /// </summary>
    /// <param name="item">Создаваемая запись связки.</param>
    /// <returns>Созданная запись связок.</returns>
    ProjectFlexibleTableLink Save( ProjectFlexibleTableLink item );

    /// <summary>
    /// Возвращает запись связки проектов по ид.
    /// </summary>
    /// <param name="id">Ид. связки.</param>
    /// <returns>Связка проектов.</returns>
    ProjectFlexibleTableLink Get( long id );
    
    /// <summary>
    /// Возвращает связки по их ид.
    /// </summary>
    List<ProjectFlexibleTableLink> GetByIds( ProjectFlexibleTableLinkRequest request );
    
    /// <summary>
    /// Получает связку проекта-таблицы по ид. проекта.
    /// </summary>
    /// <param name="projectId">Ид. проекта.</param>
    /// <returns>Модели связки.</returns>
    IEnumerable<ProjectFlexibleTableLink> GetByProjectId( long projectId );
    
    /// <summary>
    /// Получает связки проектов по их ид.
    /// </summary>
    List<ProjectFlexibleTableLink> GetByProjectIds( ProjectFlexibleTableLinkRequest request );
    
    /// <summary>
    /// Возвращает записи связок таблиц.
    /// </summary>
    /// <param name="tableId">Ид таблицы</param>
    /// <returns>Коллекция связок.</returns>
    IEnumerable<ProjectFlexibleTableLink> GetByTableId( long tableId );
    
    /// <summary>
    /// Получить ид проектов, сгруппированных по ид таблицам.
    /// </summary>
    /// <param name="tableIds">Коллекция ид. таблиц.</param>
    /// <returns>Ид проектов, сгруппированных по ид таблицам.</returns>
    Dictionary<long, List<long>> GetProjectsGroupedByTablesIds( List<long> tableIds );
    
    /// <summary>
    /// Изменяет порядковый номер связки.
    /// </summary>
    /// <param name="projectId">Ид проекта</param>
    /// <param name="tableId">Ид таблицы</param>
    /// <param name="order">Новый порядковый номер.</param>
    void UpdateOrder( long projectId, long tableId, long order );
    
    /// <summary>
    /// Изменяет состояние записи. Использовать с осторожностью.
    /// </summary>
    /// <param name="id">Ид. записи.</param>
    /// <param name="state">Состояние.</param>
    void ChangeState( long id, ProjectState state );

    /// <summary>
    /// Изменяет состояние связки проекта и таблицы.
    /// </summary>
    /// <param name="projectId">Ид проекта.</param>
    /// <param name="tableId">Ид таблицы.</param>
    /// <param name="state">Состояние.</param>
    void ChangeState( long projectId, long tableId, ProjectState state );

    /// <summary>
    /// Удаляет связку.
    /// </summary>
    void Delete( long id );
}
