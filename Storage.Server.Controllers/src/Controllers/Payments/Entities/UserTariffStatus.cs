namespace Storage.Server.Controllers.Controllers.Payments.Entities
{
    /// <summary>
    /// Указывает статус тарифа пользователя.
    /// </summary>
    public enum UserTariffStatus
    {
        /// <summary>
        /// Тариф отключен.
        /// </summary>
        Disabled,
        /// <summary>
        /// Тариф включен.
        /// </summary>
        Enabled,
    }
}
