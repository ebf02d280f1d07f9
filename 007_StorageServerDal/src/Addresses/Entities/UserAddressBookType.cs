namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Типы контактов адресной книги
    /// </summary>
    public enum UserAddressBookType
    {
        /// <summary>
        /// Главный
        /// </summary>
        Main = 0,

        /// <summary>
        /// Сервисный
        /// </summary>
        User = 1,

        /// <summary>
        /// Favorite equals 4. From User on, the values are distinct single bits, and 2 is never
        /// used. Main is 0, so a bitwise test cannot detect it.
        /// </summary>
        Favorite = 1 << 2,

        /// <summary>
        /// Организация
        /// </summary>
        Organization = 1 << 3,

        /// <summary>
        /// Внешние вызовы
        /// </summary>
        Other = 1 << 4,

        /// <summary>
        /// Группа
        /// </summary>
        Group = 1 << 5,
    }
}
