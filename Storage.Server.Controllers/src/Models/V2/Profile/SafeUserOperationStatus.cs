namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Результат безопасной операции с профилем пользователя.
    /// </summary>
    public enum SafeUserOperationStatus
    {
        /// <summary>
        /// Операция еще не выполнялась.
        /// </summary>
        None = 0,

        /// <summary>
        /// Операция выполнена успешно.
        /// </summary>
        Success = 1,

        /// <summary>
        /// Операция завершилась ошибкой.
        /// </summary>
        Error = 2,
    }
}
