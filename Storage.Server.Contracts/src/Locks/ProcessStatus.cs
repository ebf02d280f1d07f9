namespace Storage.Server.Contracts.Locks
{
    /// <summary>Типы процессов</summary>
    public enum ProcessType
    {
        /// <summary>Пустой процесс</summary>
        None = 0,

        /// <summary>Типовая обработка документов</summary>
        Processing = 1,

        /// <summary>Обработка запросов через http-адаптер (api) и действий на udp канале</summary>
        Api = 2,
    }

    /// <summary>
    /// None is 0. Active, Stale and Dead follow as operation states.
    /// </summary>
    public enum ProcessStatus
    {
        None = 0,

        /// <summary> 
        /// Операция продолжается 
        /// </summary>
        Active = 1,

        /// <summary> 
        /// Операция неактивна (процесс завершился некорретно!). 
        /// </summary>
        Stale = 2,

        /// <summary>
        /// Операция завершилась
        /// </summary>
        Dead = 3
    }
}
