namespace Storage.Server.Contracts.CommonServices
{
    /// <summary>
    /// Тип действия с профилем пользователя
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Добавление
        /// </summary>
        Add = 0,

        /// <summary>
        /// Модификация
        /// </summary>
        Modify = 1,

        /// <summary>
        /// Удаление
        /// </summary>
        Delete = 2,
    }
}
