namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип проекта для регулирования визуального вывода и прав доступа.
    /// </summary>
    public enum ProjectType
    {
        /// <summary>
        /// Основной тип.
        /// </summary>
        Main = 0,
        /// <summary>
        /// Персональный тип. В реальности, личный проект. Может быть только один. Используется для личных задач.
        /// </summary>
        User = 1,
         /// <summary>
        /// Основной проект, обрабатывающий суперпроект (личный компонент)  
        /// </summary>
        ForeignMain = 2,
        /// <summary>
        /// Относится к иерархии проектов с суперпроектом.  
        /// </summary>
        SubProject = 4,
        /// <summary>
        /// Этап
        /// </summary>
        Sprint = 8
    }
}
