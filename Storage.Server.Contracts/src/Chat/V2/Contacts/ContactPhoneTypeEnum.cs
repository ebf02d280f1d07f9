namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Numbering starts at 1, so a default 0 matches no named phone type.
    /// </summary>
    public enum ContactPhoneTypeEnum
    {
        /// <summary>
        /// Базовый
        /// </summary>
        IsBase = 1,

        /// <summary>
        ///  Мобильный телефон
        /// </summary>
        MobilePhone = 2,

        /// <summary>
        /// Рабочий телефон
        /// </summary>
        WorkPhone = 3,

        /// <summary>
        ///  Местный телефон
        /// </summary>
        Local = 4,

        /// <summary>
        /// Телефон без уточнения вида (009 ImportContactMessageHandler of another version); new value
        /// </summary>
        Phone = 5
    }
}
